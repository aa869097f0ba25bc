// Stands in for a vehicle library the maker's server sends: the program loads it and calls {LibraryName}.{ActionClass}.{ActionName}().
// The server compiles this source on request (against N and API); it talks to the box only through N.C and API.UDS.
using System;
using System.Linq;
using System.Text;

namespace UdsBasic
{
    static class Uds
    {
        /// <summary>Runs one UDS service; the positive answer's data (after the box header and the reply SID), or null.</summary>
        public static byte[] Run(byte sid, params byte[] data)
        {
            if (!N.C.EcuConnect) { N.C.LogInfo("ECU not connected, press Connect first"); return null; }
            var err = API.UDS.ExecuteService(sid, data, out var resp);
            if (err != API.UDS.ErrorCode.OK || resp == null || resp.Length < 9 || resp[8] != sid + 0x40)
            {
                N.C.LogInfo($"Service {sid:X2} failed: {err}");
                return null;
            }
            return resp.Skip(9).ToArray();
        }

        public static string Did(ushort did)
        {
            var r = Run(0x22, (byte)(did >> 8), (byte)did);
            return r == null || r.Length < 2 ? null : Encoding.ASCII.GetString(r, 2, r.Length - 2).Trim('\0', ' ');
        }
    }

    public class Connection
    {
        public void Connect()
        {
            N.C.SetProgress(0);
            if (!N.C.Status().ConnectionStatus) { N.C.LogInfo("Interface not connected"); return; }
            API.UDS.Close_UDS1();   // the box may have been reopened since: configure it again
            var ok = API.UDS.EnsureConnection(500000, (ushort)0x7E0, (ushort)0x7E8);
            N.C.EcuConnect = ok && API.UDS.ExecuteService(0x10, new byte[] { 0x03 }, out _) == API.UDS.ErrorCode.OK;   // extended session answers only when an ECU is there
            N.C.Connected = N.C.EcuConnect;   // the window's Connect/Disconnect buttons follow this flag
            N.C.LogInfo(N.C.EcuConnect ? "ECU connected (CAN 500 kbit/s, 7E0/7E8)" : "No answer from the ECU");
            N.C.SetProgress(100);
        }

        public void Disconnect()
        {
            if (N.C.EcuConnect) Uds.Run(0x10, 0x01);
            API.UDS.Close_UDS1();
            N.C.EcuConnect = false;
            N.C.Connected = false;
            N.C.LogInfo("ECU disconnected");
        }
    }

    public class Identification
    {
        public void ReadVin() => Show("VIN", 0xF190);
        public void ReadSoftware() => Show("Software number", 0xF188);
        public void ReadHardware() => Show("Hardware number", 0xF191);

        static void Show(string what, ushort did)
        {
            var v = Uds.Did(did);
            N.C.LogInfo(v == null ? what + ": no answer" : what + ": " + v);
        }
    }

    public class Diagnostics
    {
        /// <summary>Reads stored trouble codes (19 02 FF) and names them from the server's DTC table (N.C.GetFromConfig).</summary>
        public void ReadDtc()
        {
            var r = Uds.Run(0x19, 0x02, 0xFF);
            if (r == null) return;
            var names = Encoding.UTF8.GetString(N.C.GetFromConfig("UdsBasic/dtc.txt") ?? Array.Empty<byte>())
                .Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split('=', 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim(), p => p[1].Trim());
            int count = 0;
            for (int i = 2; i + 3 < r.Length; i += 4, count++)   // skip sub-function and availability mask; records of DTC(3) + status(1)
            {
                var code = "PCBU"[r[i] >> 6] + ((r[i] & 0x3F) << 8 | r[i + 1]).ToString("X4");
                N.C.LogInfo($"{code}-{r[i + 2]:X2} {(names.TryGetValue(code, out var n) ? n : "unknown code")} (status {r[i + 3]:X2})");
            }
            N.C.LogInfo(count + " trouble code(s)");
        }

        public void ClearDtc() => N.C.LogInfo(Uds.Run(0x14, 0xFF, 0xFF, 0xFF) != null ? "Trouble codes cleared" : "Clearing failed");
    }
}
