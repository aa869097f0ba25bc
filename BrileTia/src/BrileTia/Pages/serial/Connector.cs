/*
 * Builds the text request lines sent to the adapter (OPEN, CONFIG, REQUEST, CLOSE and step
 * payloads) and checks parsed replies against expected payload fields. Hex strings and byte arrays
 * are converted by static helpers that catch parse and range errors and return empty results
 * instead. OpenRequest and ConfigRequest record the physical channel. The caller sets ID from an
 * OPEN reply, and it is written into the CLOSE, REQUEST and step lines built afterwards.
 * GetMessage walks a step's payload definitions and sends each one, by datatype, to a checker that
 * reads bytes at Byte_index and fills the result's Data map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using N;

namespace BrileTia.Pages.serial;

public class Connector
{
    public string Phisical { get; set; }
    public string ID { get; set; }

    /// <summary>
    /// Reads pairs of hex digits into bytes after dropping an optional 0x prefix, e.g. "0x1003"
    /// gives {0x10, 0x03}. With an odd digit count the last Substring runs past the end, and null
    /// or non-hex input also throws. Each of these is caught and yields an empty array, so callers
    /// get length 0 rather than an exception.
    /// </summary>
    public static byte[] StringToByteArray(string hex)
    {
        try
        {
            if (hex.StartsWith("0x") || hex.StartsWith("0X")) hex = hex.Substring(2);
            return Enumerable.Range(0, hex.Length)
                .Where(x => x % 2 == 0)
                .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                .ToArray();
        }
        catch
        {
            return new byte[0];
        }
    }

    /// <summary>
    /// Copies up to len bytes starting at start, mapping each byte to the char with the same code
    /// value. end is clamped to the array length, so start 5 and len 17 on a 10-byte array return 5
    /// characters. A start beyond the array, or a null array, throws inside the try and gives an
    /// empty string.
    /// </summary>
    public static string StringFromBytes(byte[] b, int start, int len)
    {
        var res = "";
        try
        {
            var end = start + len;
            if (end > b.Length)
                end = b.Length;

            var data = b[start..end];

            foreach (var d in data)
            {
                res += (char)d;
            }
        }
        catch
        {
        }

        return res;
    }


    /// <summary>
    /// BitConverter writes uppercase pairs joined by dashes, e.g. {0x10, 0xAB} gives "10-AB".
    /// Removing the dashes gives "10AB", the form the response checkers compare against.
    /// </summary>
    public static string BytestToHexString(byte[] data)
    {
        return BitConverter.ToString(data).Replace("-", string.Empty);
    }

    public string OpenRequest(string Phisical, string Baudrate, string canTX, string canRX)
    {
        this.Phisical = Phisical;
        return $"UDS=OPEN PHYSICAL={Phisical} BAUDRATE={Baudrate} CAN_TX={canTX} CAN_RX={canRX}";
    }

    public string ConfigRequest(string Phisical, string Baudrate)
    {
        this.Phisical = Phisical;
        return $"CAN=CONFIG PHYSICAL={Phisical} BAUDRATE={Baudrate}";
    }

    public string CloseRequest()
    {
        return $"UDS=CLOSE ID={ID}";
    }

    public string CommandRequest(byte[] data)
    {
        // LEN uses the :x format, so the byte count is written as lowercase hex with no prefix: 2
        // bytes give "2" and 26 bytes give "1a".
        var txdata = BytestToHexString(data);
        //UDS=REQUEST ID=0x1 ERROR=0x0 LEN=0x2 DATA=1003
        return $"UDS=REQUEST ID={ID} ERROR=0x0 LEN={data.Length:x} DATA={txdata}";
    }

    /// <summary>
    /// A string that fails to parse becomes an empty array, which produces a request with LEN=0 and
    /// empty DATA.
    /// </summary>
    public string CommandRequest(string command)
    {
        return CommandRequest(StringToByteArray(command));
    }

    internal string GetPayloadForCommand(API.CommandStep cmd, string data)
    {
        // Joins each payload entry's hex text in order: entries "0x22" and "0xF190" give "22F190".
        // LEN is then found by parsing that text back to bytes, 3 here. A joined text of odd
        // length parses to nothing and gives LEN 0.
        var payload = "";
        foreach (var p in cmd.Payload)
            // data ignored
            payload += MakePayloadFor(p);

        return $"UDS={cmd.Type.ToUpper()} ID={ID} LEN={StringToByteArray(payload).Length:x} DATA={payload}";
    }

    /// <summary>
    /// Only the two byte datatypes add text, with every "0x" removed; any other datatype adds
    /// nothing to the request.
    /// </summary>
    private string MakePayloadFor(API.CommandPayload p)
    {
        if (p.Datatype == "DT_Byte_1")
        {
            return p.Value.Replace("0x", "");
        }

        if (p.Datatype == "DT_Byte_2")
        {
            return p.Value.Replace("0x", "");
        }

        return "";
    }

    internal ResponseMessage GetMessage(API.CommandStep message, ResponseObject resp)
    {
        // Valid starts true and any mismatching field clears it. Unknown datatypes are skipped. A
        // field that throws (missing or out-of-range Byte_index, duplicate Name) is logged and
        // clears Valid.
        var msg = new ResponseMessage
        {
            Valid = true,
            Data = new Dictionary<string, string>()
        };
        foreach (var p in message.Payload)
        {
            Console.WriteLine($" to check {p.Datatype} - {p.Name} ");
            try
            {
                switch (p.Datatype)
                {
                    case "DT_Byte_1":
                        Process_DT_Byte_1(p, resp, msg);
                        break;
                    case "DT_Byte_2":
                        Process_DT_Byte_2(p, resp, msg);
                        break;
                    case "DT_VIN":
                        Process_DT_VIN(p, resp, msg);
                        break;
                }

                Console.WriteLine($"Is valid: {msg.Valid}");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                msg.Valid = false;
            }
        }

        return msg;
    }

    private void Process_DT_VIN(API.CommandPayload p, ResponseObject resp, ResponseMessage r)
    {
        // reads VIN.
        var data = StringFromBytes(resp.DataByte, p.Byte_index.Value, 17);
        // Trim removes whitespace padding. A value that is empty after trimming is left out of
        // Data without clearing Valid.
        data = data.Trim();
        if (data != "")
            r.Data.Add(p.Name, data);
    }

    private void Process_DT_Byte_2(API.CommandPayload p, ResponseObject resp, ResponseMessage r)
    {
        // The range end is exclusive, so this takes the bytes at Byte_index and Byte_index+1. A
        // range past the end of DataByte throws and is handled in GetMessage.
        var v = resp.DataByte[p.Byte_index.Value .. (p.Byte_index.Value+2)];
        var data = BytestToHexString(v);
        // The comparison is exact and case-sensitive against Value with "0x" removed. Bytes 0x62
        // 0xF1 give "62F1", which matches "0x62F1" but not "0x62f1". On a mismatch the field is
        // not added to Data.
        if (data != p.Value.Replace("0x", ""))
        {
            r.Valid = false;
            return;
        }

        r.Data.Add(p.Name, data);
    }

    private void Process_DT_Byte_1(API.CommandPayload p, ResponseObject resp, ResponseMessage r)
    {
        var v = resp.DataByte[p.Byte_index.Value];
        
        // Same match as DT_Byte_2: two uppercase digits, so byte 0x05 matches Value "0x05".
        if (BytestToHexString(new[] { v }) != p.Value.Replace("0x", ""))
        {
            r.Valid = false;
            return;
        }

        r.Data.Add(p.Name, BytestToHexString(new[] { v }));
    }
}
