/*
 * Assembles an outgoing frame: an 8-byte header of two start bytes, the command, a zero error
 * byte, the payload length and a CRC16 of the payload, followed by the payload itself.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace AnalizatorCAN
{
    public static class FrameBuilder
    {
        /// <summary>
        /// Works through the first len bytes of buf one bit at a time, shifting right and XORing
        /// 0xA001 whenever the bit shifted out was 1. len must not exceed buf.Length.
        /// </summary>
        public static ushort CRC16(ushort initial, byte[] buf, ushort len)
        {
            ushort crc = initial;

            for (ushort i = 0; i < len; i++)
            {
                crc ^= buf[i];

                for (byte j = 0; j < 8; j++)
                {
                    if ((crc & 1) != 0)
                        crc = (ushort)((crc >> 1) ^ 0xA001);
                    else
                        crc = (ushort)(crc >> 1);
                }
            }

            return crc;
        }

        public static byte[] Build(byte cmd, byte[] payload)
        {
            ushort dataLen = (ushort)(payload != null ? payload.Length : 0);
            // For example, a 3-byte payload gives an 11-byte frame whose bytes 4 and 5 are 03 00.
            // A null or empty payload gives an 8-byte frame whose CRC field is 0.
            byte[] frame = new byte[8 + dataLen];

            frame[0] = 0xAA;
            frame[1] = 0x55;
            frame[2] = cmd;
            frame[3] = 0x00; // error
            // BitConverter writes in the machine's byte order, which is little-endian on typical
            // hosts. The parser reads these fields as little-endian.
            BitConverter.GetBytes(dataLen).CopyTo(frame, 4);
            ushort crc = 0x0000;
            if (dataLen != 0)
                crc = CRC16(0xFFFF, payload, dataLen);
            BitConverter.GetBytes(crc).CopyTo(frame, 6);

            if (dataLen > 0 && payload != null)
                Buffer.BlockCopy(payload, 0, frame, 8, dataLen);

            return frame;
        }
    }
}
