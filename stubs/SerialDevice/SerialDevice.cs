// Stand-in for the serial diagnostic adapter the old serial page (/serialOld, BrileTia.PortManager) talks to:
// a text line protocol at 115200 on a pseudo-terminal pair made with socat (no real port exists here).
// Start(link) runs `socat pty,raw,echo=0,link=<link> pty,raw,echo=0,link=<link>.dev` and serves the .dev end;
// the program opens <link>. The OS port list (SerialPort.GetPortNames) never shows a pseudo-terminal.
// Requests and replies (one line each, KEY=VALUE tokens separated by single spaces, numbers in hex with 0x):
//   UDS=OPEN PHYSICAL=CAN1 BAUDRATE=500000 CAN_TX=0x7E0 CAN_RX=0x7E8 -> UDS=OPEN ID=0x1 ERROR=0x0
//   UDS=REQUEST ID=0x1 LEN=3 DATA=22F190                            -> UDS=REQUEST ID=0x1 ERROR=0x0 LEN=0x14 DATA=62F190...
//   UDS=CLOSE ID=0x1                                                -> UDS=CLOSE ID=0x1 ERROR=0x0
// Errors: 0x20 the CAN_TX/CAN_RX pair is open already (the reply carries that channel's ID), 0x21 bad request
// (unknown PHYSICAL, bad numbers, LEN not matching DATA), 0x22 unknown ID, 0x23 no answer from the ECU.
// Simulated bus: CAN1 at 500000 carries a vehicle ECU like the box stand-in's (N.SimulatedEcu in
// stubs/WinUsb/BoxSimulator.cs): requests to 0x7E0/0x7DF answered on 0x7E8, the VIN from BRILETIA_BOX_VIN
// (default WVWZZZ1KZAW123456); requests it does not serve get a negative reply 7F.
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace SerialDeviceStub
{
    public sealed class SerialDevice : IDisposable
    {
        readonly N.SimulatedEcu ecu = new(Environment.GetEnvironmentVariable("BRILETIA_BOX_VIN") ?? "WVWZZZ1KZAW123456");
        readonly Dictionary<int, (string phys, int baud, uint tx, uint rx)> channels = new();
        int nextId = 1;
        Process socat;
        FileStream dev;

        public string PortName { get; private set; }

        public static SerialDevice Start(string link)
        {
            var d = new SerialDevice { PortName = link };
            File.Delete(link); File.Delete(link + ".dev");
            d.socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={link} pty,raw,echo=0,link={link}.dev") { UseShellExecute = false });
            for (int i = 0; i < 100 && !(File.Exists(link) && File.Exists(link + ".dev")); i++) Thread.Sleep(50);
            d.dev = new FileStream(link + ".dev", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            new Thread(d.Loop) { IsBackground = true, Name = "SerialDevice" }.Start();
            return d;
        }

        static void Main(string[] args)
        {
            using var d = Start(args.Length > 0 ? args[0] : "/tmp/ttyBRILETIA");
            Console.WriteLine($"Serial adapter stand-in on {d.PortName} (Ctrl+C ends)");
            var end = new ManualResetEventSlim();
            using var term = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGTERM, c => { c.Cancel = true; end.Set(); });
            using var intr = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGINT, c => { c.Cancel = true; end.Set(); });
            end.Wait();
        }

        void Loop()
        {
            var line = new StringBuilder();
            var buf = new byte[256];
            try
            {
                int n;
                while ((n = dev.Read(buf, 0, buf.Length)) > 0)
                    for (int i = 0; i < n; i++)
                    {
                        if (buf[i] != '\n') { line.Append((char)buf[i]); continue; }
                        var reply = Answer(line.ToString().Trim());
                        line.Clear();
                        if (reply == null) continue;
                        var b = Encoding.ASCII.GetBytes(reply + "\n");
                        dev.Write(b, 0, b.Length);
                        dev.Flush();
                    }
            }
            catch (Exception) { }   // the pseudo-terminal went away
        }

        public string Answer(string request)
        {
            if (request == "") return null;
            var f = new Dictionary<string, string>();
            foreach (var t in request.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = t.Split('=', 2);
                f[kv[0]] = kv.Length > 1 ? kv[1] : "";
            }
            var uds = f.GetValueOrDefault("UDS", "");
            string Reply(int id, int err, string rest = "") => $"UDS={uds} ID=0x{id:x} ERROR=0x{err:x}{rest}";
            lock (channels)
            {
                switch (uds)
                {
                    case "OPEN":
                        {
                            if (!int.TryParse(f.GetValueOrDefault("BAUDRATE"), out var baud) || !Hex(f.GetValueOrDefault("CAN_TX"), out var tx) || !Hex(f.GetValueOrDefault("CAN_RX"), out var rx)
                                || f.GetValueOrDefault("PHYSICAL") is not ("CAN1" or "CAN2"))
                                return Reply(0, 0x21);
                            var open = channels.FirstOrDefault(c => c.Value.tx == tx && c.Value.rx == rx);
                            if (open.Key != 0) return Reply(open.Key, 0x20);
                            channels[nextId] = (f["PHYSICAL"], baud, tx, rx);
                            return Reply(nextId++, 0);
                        }
                    case "CLOSE":
                        {
                            Hex(f.GetValueOrDefault("ID"), out var id);
                            return Reply((int)id, channels.Remove((int)id) ? 0 : 0x22);
                        }
                    case "":
                        return $"ERROR=0x21";
                    default:   // a request step: UDS={TYPE}
                        {
                            Hex(f.GetValueOrDefault("ID"), out var id);
                            if (!channels.TryGetValue((int)id, out var c)) return Reply((int)id, 0x22);
                            byte[] data;
                            try { data = Convert.FromHexString(f.GetValueOrDefault("DATA", "")); } catch (FormatException) { return Reply((int)id, 0x21); }
                            if (data.Length == 0 || !Hex(f.GetValueOrDefault("LEN"), out var len) || len != data.Length) return Reply((int)id, 0x21);
                            var answer = c.phys == "CAN1" && c.baud == 500000 && (c.tx == 0x7E0 || c.tx == 0x7DF) && c.rx == 0x7E8 ? ecu.Answer(data) : null;
                            if (answer == null) return Reply((int)id, 0x23);
                            return Reply((int)id, 0, $" LEN=0x{answer.Length:x} DATA={Convert.ToHexString(answer)}");
                        }
                }
            }
        }

        static bool Hex(string s, out uint v)
        {
            s ??= "";
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s[2..];
            return uint.TryParse(s, NumberStyles.HexNumber, null, out v);
        }

        public void Dispose()
        {
            try { if (socat is { HasExited: false }) { socat.Kill(); socat.WaitForExit(2000); } } catch (Exception) { }
            dev?.Dispose();
            File.Delete(PortName); File.Delete(PortName + ".dev");   // socat killed leaves its links
        }
    }
}
