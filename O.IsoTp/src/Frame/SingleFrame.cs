/*
 * Builds and parses ISO-TP single frames, which carry a whole message of at most seven bytes after
 * one header byte whose low nibble is the length.
 */
using System;
using System.Linq;

namespace O.IsoTp.Frame;

public class SingleFrame : FrameBase
{
    public const byte FrameCode = 0x00;

    protected const byte headerLength = 1;

    public int Length { get; }

    protected override byte Code => FrameCode;

    public SingleFrame(byte[] data, int length)
        : base(data)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(length, MaxSingleFrameDataLength);
        Length = length;
    }

    public SingleFrame(byte[] data)
        : this(data, data.Length)
    {

    }

    public static SingleFrame FromData(byte[] data)
    {
        // A length nibble of 8 to 15 makes the constructor throw; 0x03 AA BB CC yields three data
        // bytes.
        var length = data[0] & LowNibbleMask;
        return new SingleFrame(data.Skip(headerLength).Take(length).ToArray(), length);
    }

    protected override byte[] GetHeader()
    {
        return [(byte)(HeaderIdentifier + Length)];
    }
}
