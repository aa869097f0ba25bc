/*
 * Builds and parses ISO-TP consecutive frames. The single header byte holds type 2 in the high
 * nibble and a 0–15 sequence index in the low nibble, so index 3 gives 0x23, followed by up to
 * seven data bytes.
 */
using System;
using System.Linq;

namespace O.IsoTp.Frame;

public class ConsecutiveFrame : FrameBase
{
    public const byte FrameCode = 0b00000010;

    public byte Index { get; private set; }

    protected override byte Code => FrameCode;
    private const byte headerLength = 1;

    public ConsecutiveFrame(byte[] data, byte index)
        : base(data)
    {
        if (index > 15)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        Index = index;
        // PayloadLength is fixed at seven here, whatever Data actually holds.
        PayloadLength = MaxConsecutiveFrameDataLength;
    }

    public static ConsecutiveFrame FromData(byte[] data)
    {
        var frameData = data.Skip(headerLength).Take(MaxConsecutiveFrameDataLength).ToArray();
        var index = (byte)(data[0] & LowNibbleMask);
        return new ConsecutiveFrame(frameData, index);
    }

    protected override byte[] GetHeader()
    {
        return [(byte)(HeaderIdentifier + Index)];
    }
}
