/*
 * Builds and parses ISO-TP first frames, which announce the total length of a segmented message in
 * 12 bits spread over two header bytes and carry its opening data bytes.
 */
using System.Linq;

namespace O.IsoTp.Frame;

public class FirstFrame : FrameBase
{
    private const int frameLengthMask = 0b0000_1111_1111_1111;

    public const byte FrameCode = 0x01;
    protected override byte Code => FrameCode;

    private const byte headerLength = 2;

    public FirstFrame(byte[] data, int frameLength)
        : base(data)
    {
        PayloadLength = frameLength;
    }

    public static FirstFrame FromData(byte[] data)
    {
        // The type nibble is masked off, so bytes 0x10 0x14 give a length of 20.
        var length = ((data[0] << ByteShift) + data[1]) & frameLengthMask;
        return new FirstFrame(data.Skip(headerLength).Take(length).ToArray(), length);
    }

    protected override byte[] GetHeader()
    {
        return [(byte)(HeaderIdentifier + ((PayloadLength >> ByteShift) & LowNibbleMask)), (byte)(PayloadLength & ByteMask)];
    }
}
