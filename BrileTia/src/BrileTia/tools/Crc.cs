/*
 * Runs a fixed set of checksum and CRC variants over the same byte selection and returns each as a
 * label and a text value, so a caller can compare them against a stored checksum. The public entry
 * point calls every private routine in turn, and each routine builds its own result from the list
 * without touching any shared state. Several routines hand the bytes to CommonCrcFunctions and
 * only reformat its output. Others compute inline or return an error text when the selection
 * length does not fit the variant.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrileTia.tools
{
    /// <summary>
    /// Holds no fields, so one instance can be reused across selections.
    /// </summary>
    public class Crc
    {
        /// <summary>
        /// Find all CRC algorithms that make sense for the input data
        /// </summary>
        public List<CRCResult> calculateCRC(List<byte> bytes)
        {
            // Returns 17 entries in the same order on every call, and each one is computed even if
            // it will not match. Length-checked variants put an error text in place of hex, so
            // callers cannot assume every value parses as a number.
            return new List<CRCResult>()
            {
                SelectLen(bytes),
                CRC_ADD_BYTES(bytes),
                CRC_ADD_BYTES_INVERSED(bytes),
                CRC16(bytes),
                CRC16_MODBUS(bytes),
                CRC16_CCITT_ZERO(bytes),
                CRC16_CCITT_0xFFFF(bytes),
                CRC16_CCITT_0x1D0F(bytes),
                CRC16_CCITT_KERMIT(bytes),
                CRC_EDC16_NO_FACTOR(bytes),
                CRC_EDC17_OLD_TOP(bytes),
                CRC_EDC17_OLD_BOTTOM(bytes),
                CRC_EDC17_NEW(bytes),
                CRC_SIEMENS_CONTINENTAL(bytes),
                CRC_MAGNETTI_MARELLI(bytes),
                CRC_DCM61(bytes),
                CRC_DCM62(bytes)
            };
        }
        /// <summary>
        /// Get the length of the selected crc data
        /// </summary>
        private CRCResult SelectLen(List<byte> bytes)
        {
            // X4 sets a minimum of four digits, so 300 bytes gives "012C", while counts above
            // 0xFFFF simply print more digits.
            return new CRCResult()
            {
                name = "Area select len",
                value = $"{bytes.Count:X4}"
            };
        }
        /// <summary>
        /// Return the result of CR DCM 6.1
        /// </summary>
        private CRCResult CRC_DCM61(List<byte> bytes)
        {
            CRCResult crcResult = new CRCResult();
            crcResult.name = "CRC DCM 6.1 (dynamic block lenght)";
            uint crc = CommonCrcFunctions.CalcCRC16_ARC(bytes.ToArray());
            // Swaps the two bytes of the 16-bit result, and the ushort cast drops the shifted-out
            // upper part: 0x1234 becomes 0x123400 + 0x12 = 0x123412, which truncates to 0x3412.
            // DCM 6.2 below is the same CRC without this swap.
            crc = (ushort)((crc << 8) + (crc >> 8));
            crcResult.value = String.Format("{0:X4}", crc);
            return crcResult;
        }
        /// <summary>
        /// Return the result of CR DCM 6.2
        /// </summary>
        private CRCResult CRC_DCM62(List<byte> bytes)
        {
            CRCResult crcResult = new CRCResult();
            crcResult.name = "CRC DCM 6.2 (dynamic block lenght)";
            // Uses the same ARC routine as DCM 6.1 but keeps the byte order unchanged.
            uint crc = CommonCrcFunctions.CalcCRC16_ARC(bytes.ToArray());

            crcResult.value = String.Format("{0:X4}", crc);
            return crcResult;
        }
        /// <summary>
        /// Return the result of CRC_ADD_BYTES
        /// </summary>
        private CRCResult CRC_ADD_BYTES(List<byte> bytes)
        {
            CRCResult crcResult = new CRCResult();
            crcResult.name = "CRC SUM ALL BYTES (Normal)";
            uint crc = 0;
            // The uint sum wraps modulo 2^32. An empty list gives 00000000, and bytes 0x01, 0xFF
            // give 00000100.
            for(int i = 0; i < bytes.Count; i++)
            {
                crc += bytes[i];
            }
            crcResult.value = String.Format("{0:X8}", crc);
            return crcResult;
        }
        /// <summary>
        /// Return the result of CRC_ADD_BYTES
        /// </summary>
        private CRCResult CRC_ADD_BYTES_INVERSED(List<byte> bytes)
        {
            CRCResult crcResult = new CRCResult();
            crcResult.name = "CRC SUM ALL BYTES (Inversed)";
            uint crc = 0;
            for (int i = 0; i < bytes.Count; i++)
            {
                crc += bytes[i];
            }
            // XOR with all ones is the bitwise complement of the sum, so a sum of 0x100 prints as
            // FFFFFEFF.
            crc = crc ^ 0xFFFFFFFF;
            crcResult.value = String.Format("{0:X8}", crc);
            return crcResult;
        }
        /// <summary>
        /// Return the result of CRC16
        /// </summary>
        private CRCResult CRC16(List<byte> bytes)
        {
            CRCResult crcResult = new CRCResult();
            crcResult.name = "CRC-16";
            uint crc = CommonCrcFunctions.CRC_16(0, bytes.ToArray());
            crcResult.value = String.Format("{0:X4}", crc);
            return crcResult;
        }
        /// <summary>
        /// Return the result of CRC16_MODBUS
        /// </summary>
        private CRCResult CRC16_MODBUS(List<byte> bytes)
        {
            CRCResult crcResult = new CRCResult();
            crcResult.name = "CRC-16 (Modbus)";
            // Keeps the 16-bit register as two bytes, crcH and crcL, both starting at 0xFF. HighP
            // and LowP are the two halves of the reflected polynomial 0xA001.
            byte crcH;
            byte crcL = 0xFF;
            byte crcT;
            byte i = 0;
            int j;
            int l = 0;
            byte LowP = 0x01;
            byte HighP = 0xA0;
            crcH = 0xFF;
            for (j = 0; j < bytes.Count; j++)
            {
                // Each input byte is folded into the low half only, then shifted out one bit at a
                // time over eight rounds.
                crcL = (byte)(crcL ^ bytes[j]);
                l = 0;
                do
                {
                    // Saves both halves before shifting. crcT lets the high byte's lowest bit
                    // carry into bit 7 of crcL, and i holds the bit that leaves the register,
                    // which decides whether the polynomial is applied.
                    crcT = crcH;
                    i = crcL;
                    crcH >>= 1;
                    crcL >>= 1;
                    if ((crcT & 1) == 1)
                    {
                        crcL |= 0x80;
                    }
                    if ((i & 1) == 1)
                    {
                        crcH ^= HighP;
                        crcL ^= LowP;
                    }
                    l++;
                } while (l < 8);
            }
            int result = 0;
            // Joins the halves as high:low, so an empty list returns FFFF, the initial register.
            result = (crcH << 8) & 0xFFFF;
            result += (crcL & 0xFFFF);
            crcResult.value = String.Format("{0:X4}", result);
            return crcResult;
        }
        /// <summary>
        /// Return the result of CRC16 CCITT with a 0x0000 starting factor 
        /// </summary>
        private CRCResult CRC16_CCITT_ZERO(List<byte> bytes)
        {
            CRCResult crcResult = new CRCResult();
            crcResult.name = "CRC-CCITT ZERO, (XModem)";
            // The first argument is the starting value. ZERO, 0xFFFF and 0x1D0F differ only in
            // that value.
            uint crc = CommonCrcFunctions.CRC_16Ccitt(0x0000, bytes.ToArray());
            crcResult.value = $"{crc:X4}";
            return crcResult;
        }
        /// <summary>
        /// Return the result of CRC16 CCITT with a 0xFFFF starting factor 
        /// </summary>
        private CRCResult CRC16_CCITT_0xFFFF(List<byte> bytes)
        {
            CRCResult crcResult = new CRCResult();
            crcResult.name = "CRC-CCITT (0xFFFF)";
            uint crc = CommonCrcFunctions.CRC_16Ccitt(0xFFFF, bytes.ToArray());
            crcResult.value = $"{crc:X4}";
            return crcResult;
        }
        /// <summary>
        /// Return the result of CRC16 CCITT with a 0x1D0F starting factor 
        /// </summary>
        private CRCResult CRC16_CCITT_0x1D0F(List<byte> bytes)
        {
            CRCResult crcResult = new CRCResult();
            crcResult.name = "CRC-CCITT (0x1D0F)";
            uint crc = CommonCrcFunctions.CRC_16Ccitt(0x1D0F, bytes.ToArray());
            crcResult.value = $"{crc:X4}";
            return crcResult;
        }
        /// <summary>
        /// Return the result of CRC16 CCITT KERMIT
        /// </summary>
        private CRCResult CRC16_CCITT_KERMIT(List<byte> bytes)
        {
            CRCResult crcResult = new CRCResult();
            crcResult.name = "CRC-CCITT (KERMIT)";
            // Unlike the other CCITT entries, this takes no starting value.
            uint crc = CommonCrcFunctions.CalcCRC16_KERMIT(bytes.ToArray());
            crcResult.value = $"{crc:X4}";
            return crcResult;
        }
        /// <summary>
        /// Return the result of CRC_EDC16 WITHOUT FACTOR
        /// </summary>
        private CRCResult CRC_EDC16_NO_FACTOR(List<byte> bytes)
        {
            CRCResult crcResult = new CRCResult();
            crcResult.name = "CRC-EDC16-WITHOUT FACTOR";
            uint crc = 0;
            for (int i = 0; i < bytes.Count; i++)
            {
                crc += bytes[i];
            }
            // Uses the same inverted byte sum as the Inversed entry but keeps only the low 16
            // bits: a sum of 0x100 becomes FEFF.
            crc = crc ^ 0xFFFFFFFF;
            crc = crc & 0xFFFF;
            crcResult.value = $"{crc:X4}";
            return crcResult;
        }
        /// <summary>
        /// Return the result of CRC_EDC17_OLD_TOP
        /// </summary>
        private CRCResult CRC_EDC17_OLD_TOP(List<byte> bytes)
        {
            CRCResult crcResult = new CRCResult();
            crcResult.name = "CRC-EDC17-OLD (TOP) (Expected 128 Bytes)";

            // Any length other than exactly 128 bytes yields the error text and no checksum.
            if (bytes.Count == 128)
            {
                var topBottomChecksum = CommonCrcFunctions.calculateChecksumTricore_V1(bytes);
                // Shows elements 0 and 1 of the returned array as two-digit hex, joined high
                // first.
                crcResult.value = topBottomChecksum[0].ToString("X2") + topBottomChecksum[1].ToString("X2");
            }
            else
            {
                crcResult.value = "Incorrect Selection Range";
            }
            return crcResult;
        }
        /// <summary>
        /// Return the result of CRC_EDC17_OLD_BOTTOM
        /// </summary>
        private CRCResult CRC_EDC17_OLD_BOTTOM(List<byte> bytes)
        {
            CRCResult crcResult = new CRCResult();
            crcResult.name = "CRC-EDC17-OLD (BOTTOM) (Expected 128 Bytes)";

            if (bytes.Count == 128)
            {
                // Recomputes the same array as the TOP entry and shows elements 2 through 5
                // instead.
                var topBottomChecksum = CommonCrcFunctions.calculateChecksumTricore_V1(bytes);
                crcResult.value = topBottomChecksum[2].ToString("X2") + topBottomChecksum[3].ToString("X2") + topBottomChecksum[4].ToString("X2") + topBottomChecksum[5].ToString("X2");
            }
            else
            {
                crcResult.value = "Incorrect Selection Range";
            }
            return crcResult;
        }
        /// <summary>
        /// Return the result of CRC_EDC17_NEW
        /// </summary>
        private CRCResult CRC_EDC17_NEW(List<byte> bytes)
        {
            CRCResult crcResult = new CRCResult();
            crcResult.name = "CRC-EDC17-NEW (Calculated from 126 Bytes)";

            // Only an exact 126-byte selection is accepted.
            if (bytes.Count == 126)
            {
                // CCITT with a zero start, as in the XModem entry, and the bytes are then swapped:
                // 0xABCD gives pt1 0xAB and pt2 0xCD, printed as CDAB.
                var crc16 = CommonCrcFunctions.CRC_16Ccitt(0x00, bytes.ToArray());
                var pt1 = (crc16 >> 8) & 0xFF;
                var pt2 = crc16 & 0xFF;
                var flippedCrc = (pt2 * 0x100) + pt1;
                crcResult.value = flippedCrc.ToString("X4");
            }
            else
            {
                crcResult.value = "Incorrect Selection Range";
            }
            return crcResult;
        }
        /// <summary>
        /// Return the result of CRC MagnettiMarelli
        /// </summary>
        private CRCResult CRC_MAGNETTI_MARELLI(List<byte> bytes)
        {
            CRCResult crcResult = new CRCResult();
            crcResult.name = "CRC-MAGNETI MARELLI";
            // Odd-length selections are rejected before the call, which is given index 0 and the
            // last index of the array.
            if (bytes.Count % 2 == 0)
            {
                uint chksm = CommonCrcFunctions.CalcCrcMagnetiMarelli(bytes.ToArray(), 0, (uint)(bytes.ToArray().Length - 1));
                crcResult.value = chksm.ToString("X4");
            }
            else
            {
                crcResult.value = "Incorrect Selection Range";
            }
            return crcResult;
        }
        /// <summary>
        /// Return the result of CRC SIEMANS CONTINENTAL
        /// </summary>
        private CRCResult CRC_SIEMENS_CONTINENTAL(List<byte> bytes)
        {
            CRCResult crcResult = new CRCResult();
            crcResult.name = "CRC-SIEMENS CONTINENTAL (SID305 / SID306 / SID307 / SID308 / SID309)";
            // Calls the same routine as the plain CRC-16 entry, but passes 0xABCD as the first
            // argument where that entry passes 0.
            ushort chksm = CommonCrcFunctions.CRC_16(0xABCD, bytes.ToArray());
            crcResult.value = chksm.ToString("X4");
            return crcResult;
        }
        /// <summary>
        /// CRC result class
        /// </summary>
        public class CRCResult
        {
            public string name { get; set; }
            public string value { get; set; }
        }
    }
}
