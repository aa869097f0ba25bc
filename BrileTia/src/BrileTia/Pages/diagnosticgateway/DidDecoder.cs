/*
 * Turns a DID's raw response bytes into display text, and turns edited text back into bytes.
 * Decode cuts out the slice given by the definition's Offset and Length, rejects a slice too short
 * for a numeric type, then hands it to a per-type helper. The numeric helpers build big-endian
 * values by hand and leave little-endian ones to BitConverter. Encode parses the text for the same
 * type and, for multi-byte numbers, lays the bytes out in the definition's byte order through
 * EncodeNumber.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BrileTia.Pages.diagnosticgateway;
public class DidDecoder
{
    /// <summary>
    /// Returns an empty string instead of throwing when there is nothing at the offset or too few
    /// bytes for the type.
    /// </summary>
    public string Decode(DidView.DidDefinition definition, byte[] data)
    {

        
        if (data == null || data.Length == 0)
        {
            return "";
        }

        if (definition.Offset >= data.Length)
        {
            return "";
        }

        // The slice is clipped at the end of the data: Offset 2 and Length 4 over 5 bytes takes
        // only 3, which a UInt32 then rejects below while HEX or ASCII still show them.
        var bytes = data
            .Skip(definition.Offset)
            .Take(Math.Min(definition.Length, data.Length - definition.Offset))
            .ToArray();

        // A number needs its type's full width; a shorter slice has no value to show.
        int width = definition.Type switch
        {
            DidView.DataType.UInt8 or DidView.DataType.Int8 => 1,
            DidView.DataType.UInt16 or DidView.DataType.Int16 => 2,
            DidView.DataType.UInt32 or DidView.DataType.Int32 or DidView.DataType.Float32 => 4,
            _ => 0
        };
        if (bytes.Length < width)
        {
            return "";
        }

        switch (definition.Type)
        {
            case DidView.DataType.ASCII:
                return DecodeAscii(bytes);

            case DidView.DataType.HEX:
                // Hex bytes come out upper case and separated by spaces, e.g. {0x0A, 0xFF} gives
                // "0A FF".
                return BitConverter.ToString(bytes).Replace("-", " ");

            case DidView.DataType.UInt8:
                return bytes[0].ToString();

            case DidView.DataType.UInt16:
                return DecodeUInt16(bytes, definition.Endian).ToString();

            case DidView.DataType.UInt32:
                return DecodeUInt32(bytes, definition.Endian).ToString();

            case DidView.DataType.Int8:
                // The cast reads the byte as two's complement, so 0xFF shows as -1.
                return ((sbyte)bytes[0]).ToString();

            case DidView.DataType.Int16:
                return DecodeInt16(bytes, definition.Endian).ToString();

            case DidView.DataType.Int32:
                return DecodeInt32(bytes, definition.Endian).ToString();

            case DidView.DataType.Float32:
                // At most three decimals are kept and trailing zeros are dropped, so 1.50 shows as
                // 1.5.
                return DecodeFloat(bytes, definition.Endian).ToString("0.###");

            default:
                return BitConverter.ToString(bytes);
        }
    }

    /// <summary>
    /// NUL padding is trimmed from both ends; bytes above 0x7F are replaced by the ASCII encoding's
    /// "?" fallback.
    /// </summary>
    private string DecodeAscii(byte[] data)
    {
        return Encoding.ASCII
            .GetString(data)
            .Trim('\0');
    }

    private ushort DecodeUInt16(byte[] data, DidView.Endian endian)
    {
        // Big-endian puts the first byte high: {0x12, 0x34} gives 0x1234 = 4660.
        if (endian == DidView.Endian.Big)
            return (ushort)((data[0] << 8) | data[1]);

        return BitConverter.ToUInt16(data);
    }

    private uint DecodeUInt32(byte[] data, DidView.Endian endian)
    {
        // The int shifts go negative when data[0] is 0x80 or more; the cast to uint keeps the same
        // bits, so four 0xFF bytes give 4294967295.
        if (endian == DidView.Endian.Big)
            return (uint)(
                (data[0] << 24) |
                (data[1] << 16) |
                (data[2] << 8) |
                data[3]
            );

        return BitConverter.ToUInt32(data);
    }

    private short DecodeInt16(byte[] data, DidView.Endian endian)
    {
        if (endian == DidView.Endian.Big)
            return (short)((data[0] << 8) | data[1]);

        return BitConverter.ToInt16(data);
    }

    private int DecodeInt32(byte[] data, DidView.Endian endian)
    {
        if (endian == DidView.Endian.Big)
            return
                (data[0] << 24) |
                (data[1] << 16) |
                (data[2] << 8) |
                data[3];

        return BitConverter.ToInt32(data);
    }

    private float DecodeFloat(byte[] data, DidView.Endian endian)
    {
        // Reversing in place touches only the array Decode built with ToArray, not the caller's
        // data.
        if (endian == DidView.Endian.Big)
            Array.Reverse(data);

        return BitConverter.ToSingle(data);
    }

    public byte[] Encode(DidView.DidDefinition definition, string value)
    {
        switch (definition.Type)
        {
            case DidView.DataType.ASCII:
                return Encoding.ASCII.GetBytes(value);

            case DidView.DataType.HEX:
                // Spaces are removed first so the "0A FF" form produced by Decode parses back; an
                // odd digit count or a non-hex character throws FormatException.
                return Convert.FromHexString(value.Replace(" ", ""));

            // Numeric types are written in their width and byte order, the inverse of Decode.
            case DidView.DataType.UInt8:
                // The numeric Parse calls throw FormatException or OverflowException on text that
                // is not a number in range, e.g. "300" for UInt8.
                return new[] { byte.Parse(value) };

            case DidView.DataType.UInt16:
                return EncodeNumber(BitConverter.GetBytes(ushort.Parse(value)), definition.Endian);

            case DidView.DataType.UInt32:
                return EncodeNumber(BitConverter.GetBytes(uint.Parse(value)), definition.Endian);

            case DidView.DataType.Int8:
                // Negative input is stored as its two's complement byte: "-1" becomes 0xFF, the
                // inverse of Decode's sbyte cast.
                return new[] { (byte)sbyte.Parse(value) };

            case DidView.DataType.Int16:
                return EncodeNumber(BitConverter.GetBytes(short.Parse(value)), definition.Endian);

            case DidView.DataType.Int32:
                return EncodeNumber(BitConverter.GetBytes(int.Parse(value)), definition.Endian);

            case DidView.DataType.Float32:
                // The modify field takes a dot as the decimal separator.
                return EncodeNumber(BitConverter.GetBytes(float.Parse(value, CultureInfo.InvariantCulture)), definition.Endian);

            default:
                return Encoding.ASCII.GetBytes(value);
        }
    }

    /// <summary>
    /// For UInt16 258, GetBytes gives {0x02, 0x01}; Big reverses it to {0x01, 0x02}.
    /// </summary>
    private byte[] EncodeNumber(byte[] data, DidView.Endian endian)
    {
        // BitConverter gives the machine's (little-endian) order, reversed for big-endian like
        // DecodeFloat.
        if (endian == DidView.Endian.Big)
            Array.Reverse(data);

        return data;
    }
}
