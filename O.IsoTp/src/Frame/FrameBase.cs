/*
 * Shared base for the four ISO-TP frame kinds. Subclasses supply a type code and their header
 * bytes; this class joins the header and Data into the wire form and picks the subclass that
 * parses received bytes. The type code sits in the high nibble of the first byte, so code 2 gives
 * header identifier 0x20.
 */
using System;
using System.Collections.Generic;

namespace O.IsoTp.Frame;

public abstract class FrameBase
{
    public const int MaximumDataLength = 0xFFF;
    public const int MaxSingleFrameDataLength = 7;
    public const int MaxFirstFrameDataLength = 6;
    public const int MaxConsecutiveFrameDataLength = 7;
    public const int MaxFrameBurstCount = 0xFFF;
    protected const int ByteMask = 0xFF;
    protected const int ByteShift = 8;
    protected const int LowNibbleMask = 0xF;
    protected const int HighNibbleMask = 0xF0;
    protected const int NibbleShift = 4;

    /// <summary>
    /// Header first, then Data unchanged: a single frame carrying AA BB becomes 02 AA BB. No
    /// padding is added here.
    /// </summary>
    public byte[] CompleteFrame
    {
        get
        {
            var header = GetHeader();
            var toAppend = Data;
            var offset = 0;

            byte[] completeFrame = new byte[header.Length + toAppend.Length];
            ReadOnlySpan<byte> headerSpan = new(header);
            headerSpan.CopyTo(completeFrame.AsSpan(offset, headerSpan.Length));
            offset += headerSpan.Length;
            ReadOnlySpan<byte> dataSpan = new(toAppend);
            dataSpan.CopyTo(completeFrame.AsSpan(offset, dataSpan.Length));
            offset += dataSpan.Length;
            return completeFrame;
        }
    }

    public byte[] Data { get; set; }

    /// <summary>
    /// Meaning depends on the subclass: the total message length for a first frame, and seven for a
    /// consecutive frame.
    /// </summary>
    public int PayloadLength { get; protected set; }

    protected FrameBase(byte[] data)
    {
        Data = data;
    }

    protected byte HeaderIdentifier => (byte)(Code << NibbleShift);

    protected abstract byte Code { get; }

    public static FrameBase Parse(byte[] data)
    {
        // Only high nibbles 0 to 3 are accepted; any other value throws ArgumentException.
        return (byte)(data[0] >> NibbleShift) switch
        {
            SingleFrame.FrameCode => SingleFrame.FromData(data),
            FirstFrame.FrameCode => FirstFrame.FromData(data),
            ConsecutiveFrame.FrameCode => ConsecutiveFrame.FromData(data),
            FlowControlFrame.FrameCode => FlowControlFrame.FromData(data),
            _ => throw new ArgumentException($"Data does not contain correct frame type."),
        };
    }
    protected abstract byte[] GetHeader();
}
