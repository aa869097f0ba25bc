using System;

namespace O.IsoTp.Frame;

public enum FCFlag
{
    /// <summary>
    /// Could be interpreted as an ACK, that the sender is allowed to proceed with the sending od data.
    /// </summary>
    ContinueToSend=0,
    
    /// <summary>
    /// Tells the sender to not proceed and wait.
    /// </summary>
    Wait,

    /// <summary>
    /// Tells the sender that there was an application layer overflow on the receiving side.
    /// </summary>
    Overflow
}

public class FlowControlFrame : FrameBase
{
    public const byte FrameCode = 0x3;

    private const int MaxSeparationTime = 127;
    private const int SeparationTimeByte = 2;
    private const int SeparationTimeusHigh = 0xF9;
    private const int SeparationTimeusLow = 0xF1;
    protected const byte headerLength = 3;

    public FCFlag FCFlag { get; set; }
    public byte FrameBurstCount { get; set; }
    public double SeparationTime { get; set; }

    protected override byte Code => FrameCode;

    public FlowControlFrame(FCFlag fCFlag, byte frameBurstCount, double separationTime)
        : base([])
    {
        if (separationTime < 0 || separationTime > MaxSeparationTime)
        {
            throw new ArgumentOutOfRangeException(nameof(separationTime));
        }

        FCFlag = fCFlag;
        FrameBurstCount = frameBurstCount;
        SeparationTime = separationTime;
    }

    public static FlowControlFrame FromData(byte[] data)
    {
        var flag = (byte)(data[0] & LowNibbleMask);
        var bursts = data[1];
        double sepTime = 0;
        // Values from 0 to 127 are milliseconds, and 0xF1 to 0xF9 are steps of 100 microseconds.
        // Any other value counts as zero.
        if (data[SeparationTimeByte] <= MaxSeparationTime)
        {
            sepTime = data[SeparationTimeByte];
        }
        else
        {
            var timeByte = data[SeparationTimeByte];
            if (timeByte >= SeparationTimeusLow && timeByte <= SeparationTimeusHigh)
            {
                var tenths = data[SeparationTimeByte] & LowNibbleMask;
                // For example, 0xF3 gives 0.3 ms.
                sepTime = 0.1 * tenths;
            }
        }
        return new FlowControlFrame((FCFlag)flag, bursts, sepTime);
    }

    protected override byte[] GetHeader()
    {
        // Fractions under 1 ms are encoded as 0xF0 plus tenths, so 0.3 becomes 0xF3; values of 1
        // or more lose their fraction, and under 0.1 ms are sent as zero.
        var sep = (byte)(SeparationTime >= 1 || SeparationTime < 0.1 ? SeparationTime : 0xF0 + (byte)(SeparationTime * 10));
        return [(byte)(HeaderIdentifier + (byte)FCFlag), FrameBurstCount, sep];
    }
}
