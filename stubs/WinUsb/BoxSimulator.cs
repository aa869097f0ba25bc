// Stand-in for the BrileTia box itself, reached through the WinUsbPort stand-in. It answers the box protocol
// (request AA 55 cmd 00 len crc payload, reply CC 33 cmd err len crc payload, CRC-16 0xA001 over the payload)
// from what it is sent, and simulates what sits behind the box:
// - CAN1 bus at 500 kbit/s: ids 0x0C9 (20 ms) and 0x3E9 (100 ms); CAN2 bus at 250 kbit/s: extended 0x18FEF100 (100 ms).
//   A channel configured (0x06/0x07) at the bus's baud receives them into the FIFO (filters 0x0C/0x0D apply);
//   after 0x16 [01] the FIFO is pushed unsolicited as 0x17 records [n+4][id LE4: bit29 CAN2, bit30 ext, bit31 FD][n data],
//   after 0x16 [00] (the default) it is read with 0x17. A new USB session (Open) starts with the CAN side idle.
// - vehicle ECU on CAN1, requests to 0x7E0/0x7DF, answers on 0x7E8 (SimulatedEcu below): UDS over 0x08/0x03, and
//   single-frame ISO-TP requests sent as raw CAN frames (0x01/0x19) are answered on the bus.
// - expansion board on CAN1 at 0x80F00043 -> 0x80F00044, powered by GPIO bit 24 (relay): version, mode switch, EEPROM, flash.
// - firmware: 0xE1 enters the boot loader, 0xE4 appends 32-byte blocks, 0xE0 starts the written image; the image's first
//   32 bytes hold its version name (ASCII, NUL padded), which 0x00 then reports (BrileTiaBox compares it + ".bin").
// Settings from the environment: BRILETIA_BOX_FIRMWARE, BRILETIA_BOX_SERIAL (16 hex digits), BRILETIA_BOX_VIN.
// For tests: PendingFirst makes the ECU answer 7F sid 78 (response pending) before each UDS answer over 0x03/0x04;
// RejectImages makes the boot loader refuse 0xE4 blocks, so a firmware update leaves the running image as it was.
using System.Diagnostics;
using System.Text;

namespace N
{
    public sealed class BoxSimulator
    {
        public const string DeviceName = "BrileTia";

        const string BootVersion = "BrileTia BootLoader 1.2";
        static readonly int[] BusBaud = { 500000, 250000 };
        static readonly (int ch, uint id, int period)[] Traffic = { (0, 0x0C9, 20), (0, 0x3E9, 100), (1, 0x18FEF100 | 0x40000000, 100) };
        public static readonly BoxSimulator Box = new(); // after the tables its constructor reads
        public bool PendingFirst, RejectImages;

        class Channel { public int Baud; public bool Fd; public readonly Dictionary<byte, uint> Filters = new(); public uint UdsTx, UdsRx; public bool Uds; }

        readonly object sync = new();
        readonly Dictionary<WinUsbPort, List<byte>> rxBuf = new();
        WinUsbPort current;
        readonly Channel[] ch = { new(), new() };
        readonly List<byte[]> fifo = new();
        bool push, boot;
        uint gpio;
        string appVersion = Environment.GetEnvironmentVariable("BRILETIA_BOX_FIRMWARE") ?? "BrileTia_1.0.0";
        readonly byte[] serial = Convert.FromHexString(Environment.GetEnvironmentVariable("BRILETIA_BOX_SERIAL") ?? "4254010000004D2A");
        readonly SimulatedEcu ecu = new(Environment.GetEnvironmentVariable("BRILETIA_BOX_VIN") ?? "WVWZZZ1KZAW123456");
        List<byte> image;
        // expansion board
        bool exBoot;
        readonly byte[] exEeprom = Enumerable.Repeat((byte)0xFF, 2048).ToArray();
        readonly byte[] exFlash = new byte[0x40000];
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly long[] due = new long[Traffic.Length];
        uint tick;

        BoxSimulator()
        {
            Encoding.ASCII.GetBytes("EXB-0001").CopyTo(exEeprom, 0);
            new Thread(BusLoop) { IsBackground = true, Name = "BoxSimulator bus" }.Start();
        }

        public void Attach(WinUsbPort link)
        {
            lock (sync)
            {
                rxBuf[link] = new List<byte>();
                current = link;
                foreach (var c in ch) { c.Baud = 0; c.Filters.Clear(); c.Uds = false; }
                fifo.Clear();
                push = false;
            }
        }

        public void Detach(WinUsbPort link)
        {
            lock (sync) { rxBuf.Remove(link); if (current == link) current = null; }
        }

        static ushort Crc(byte[] p)
        {
            if (p.Length == 0) return 0;
            ushort crc = 0xFFFF;
            foreach (var b in p)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++) crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }

        static byte[] Reply(byte cmd, byte err, byte[] p)
        {
            var f = new byte[8 + p.Length];
            f[0] = 0xCC; f[1] = 0x33; f[2] = cmd; f[3] = err;
            BitConverter.GetBytes((ushort)p.Length).CopyTo(f, 4);
            BitConverter.GetBytes(Crc(p)).CopyTo(f, 6);
            p.CopyTo(f, 8);
            return f;
        }

        // Bytes from the host: split into requests (they may come in pieces) and answer each one.
        public void FromHost(WinUsbPort link, byte[] data)
        {
            lock (sync)
            {
                if (!rxBuf.TryGetValue(link, out var buf)) return;
                buf.AddRange(data);
                while (buf.Count >= 8)
                {
                    if (buf[0] != 0xAA || buf[1] != 0x55) { buf.RemoveAt(0); continue; }
                    int len = buf[4] | buf[5] << 8;
                    if (buf.Count < 8 + len) break;
                    byte cmd = buf[2];
                    ushort crc = (ushort)(buf[6] | buf[7] << 8);
                    byte[] p = buf.GetRange(8, len).ToArray();
                    buf.RemoveRange(0, 8 + len);
                    if (crc != Crc(p)) { link.Deliver(Reply(cmd, 0x04, Array.Empty<byte>())); continue; }
                    var r = Handle(link, cmd, p);
                    if (r != null) link.Deliver(r);
                }
            }
        }

        byte[] Handle(WinUsbPort link, byte cmd, byte[] p)
        {
            byte[] Ok(byte[] d = null) => Reply(cmd, 0, d ?? Array.Empty<byte>());
            byte[] Err(byte e) => Reply(cmd, e, Array.Empty<byte>());
            switch (cmd)
            {
                case 0x00: return Ok(Encoding.ASCII.GetBytes(boot ? BootVersion : appVersion));
                case 0xE2: return Ok(serial);
                case 0xE1: boot = true; image = new List<byte>(); return Ok();
                case 0xE4:
                    if (!boot || RejectImages) return Err(0x03);
                    image.AddRange(p); return Ok();
                case 0xE0:
                    if (boot && image?.Count > 0)
                        appVersion = Encoding.ASCII.GetString(image.Take(32).TakeWhile(b => b != 0).ToArray());
                    boot = false; image = null; return Ok();
            }
            if (boot) return Err(0x07);
            int c = cmd is 0x02 or 0x04 or 0x07 or 0x09 or 0x0B or 0x0D or 0x0F or 0x1A ? 1 : 0;
            switch (cmd)
            {
                case 0x05:
                    if (p.Length != 4) return Err(0x04);
                    uint g = (uint)(p[0] << 24 | p[1] << 16 | p[2] << 8 | p[3]);
                    if ((g & 1u << 24) != 0 && (gpio & 1u << 24) == 0) exBoot = false; // board powers up in its application
                    gpio = g; return Ok();
                case 0x06: case 0x07:
                    if (p.Length != 4) return Err(0x04);
                    uint opt = BitConverter.ToUInt32(p, 0);
                    if ((opt & 0x7FFFFFFF) == 0 || (opt & 0x7FFFFFFF) > 8000000) return Err(0x08);
                    ch[c].Baud = (int)(opt & 0x7FFFFFFF); ch[c].Fd = (opt & 0x80000000) != 0; return Ok();
                case 0x0A: case 0x0B:
                    ch[c].Baud = 0; ch[c].Filters.Clear(); fifo.RemoveAll(r => ChannelOf(r) == c); return Ok();
                case 0x08: case 0x09:
                    if (p.Length != 8) return Err(0x04);
                    ch[c].UdsTx = BitConverter.ToUInt32(p, 0); ch[c].UdsRx = BitConverter.ToUInt32(p, 4); ch[c].Uds = true; return Ok();
                case 0x0C: case 0x0D:
                    if (p.Length != 5) return Err(0x04);
                    ch[c].Filters[p[0]] = BitConverter.ToUInt32(p, 1); return Ok();
                case 0x0E: case 0x0F:
                    if (p.Length != 1) return Err(0x04);
                    ch[c].Filters.Remove(p[0]); return Ok();
                case 0x16:
                    if (p.Length != 1) return Err(0x04);
                    push = p[0] == 1; return Ok();
                case 0x17: return Ok(TakeFifo());
                case 0x18: fifo.Clear(); return Ok();
                case 0x01: case 0x02:
                    if (p.Length < 4) return Err(0x04);
                    if (ch[c].Baud == 0) return Err(0x06);
                    OnBus(c, BitConverter.ToUInt32(p, 0), p.Skip(4).ToArray()); return Ok();
                case 0x19: case 0x1A:
                    if (ch[c].Baud == 0) return Err(0x06);
                    for (int i = 0; i + 5 <= p.Length && p[i] >= 4 && i + 1 + p[i] <= p.Length; i += p[i] + 1)
                        OnBus(c, BitConverter.ToUInt32(p, i + 1), p.Skip(i + 5).Take(p[i] - 4).ToArray());
                    return Ok();
                case 0x03: case 0x04:
                    if (!ch[c].Uds || ch[c].Baud == 0) return Reply(cmd, 0xE6, Array.Empty<byte>());
                    if (p.Length < 3) return Err(0x04);
                    var answer = ch[c].Baud == BusBaud[c] ? Node(c, ch[c].UdsTx, ch[c].UdsRx, p.Skip(2).ToArray()) : null;
                    if (answer != null && PendingFirst) link.Deliver(Ok(new byte[] { 0x7F, p[2], 0x78 }));
                    if (answer != null) return Ok(answer);
                    int wait = Math.Min(p[0] | p[1] << 8, 1500);
                    Task.Delay(wait).ContinueWith(_ => link.Deliver(Reply(cmd, 0xE5, Array.Empty<byte>())));
                    return null;
                default: return Err(0x07);
            }
        }

        // A node on the bus behind channel c that answers a request sent to tx, if its answer id is rx.
        byte[] Node(int c, uint tx, uint rx, byte[] req)
        {
            tx &= 0x1FFFFFFF; rx &= 0x1FFFFFFF;
            if (c != 0 || req.Length == 0) return null;
            if ((tx == 0x7E0 || tx == 0x7DF) && rx == 0x7E8) return ecu.Answer(req);
            if (tx == 0x00F00043 && rx == 0x00F00044 && (gpio & 1u << 24) != 0) return Expansion(req);
            return null;
        }

        byte[] Expansion(byte[] q)
        {
            byte cmd = q[0];
            byte[] Neg(byte code) => new byte[] { 0x7F, cmd, code };
            byte[] Done() => new byte[] { cmd, 0x00 };
            int addr = q.Length >= 3 ? q[1] << 8 | q[2] : -1;
            switch (cmd)
            {
                case 0x41: exBoot = true; return Done();
                case 0x42: exBoot = false; return Done();
                case 0x50: case 0x51: return new[] { cmd }.Concat(Encoding.ASCII.GetBytes(exBoot ? "ExBoard Boot 1.0" : "ExApp 2.3")).ToArray();
                case 0x52:
                    if (addr < 0 || addr + 32 > exEeprom.Length) return Neg(0x31);
                    var head = exBoot ? new byte[] { cmd, q[1], q[2] } : new byte[] { cmd, 0x00 };
                    return head.Concat(exEeprom.Skip(addr).Take(32)).ToArray();
                case 0x57:
                    if (addr < 0 || addr + q.Length - 3 > exEeprom.Length) return Neg(0x31);
                    Array.Copy(q, 3, exEeprom, addr, q.Length - 3); return Done();
                case 0x43: Array.Fill(exEeprom, (byte)0xFF); return Done();
                case 0x63:
                    if (!exBoot) return Neg(0x22);
                    Array.Fill(exFlash, (byte)0xFF); return Done();
                case 0x67:
                    int fa = q.Length >= 4 ? q[1] | q[2] << 8 | q[3] << 16 : -1;
                    if (!exBoot) return Neg(0x22);
                    if (fa < 0 || fa + q.Length - 4 > exFlash.Length) return Neg(0x31);
                    Array.Copy(q, 4, exFlash, fa, q.Length - 4); return Done();
                default: return Neg(0x11);
            }
        }

        static int ChannelOf(byte[] rec) => (rec[4] >> 5) & 1;

        // A frame put on bus c (by the box or by a node): a single-frame ISO-TP request to the ECU is answered.
        void OnBus(int c, uint id, byte[] data)
        {
            if (ch[c].Baud != BusBaud[c] || (id & 0x40000000) != 0 || data.Length < 2 || data[0] < 1 || data[0] > 7 || data[0] >= data.Length) return;
            var resp = Node(c, id, 0x7E8, data.Skip(1).Take(data[0]).ToArray());
            if (resp == null || resp.Length > 7) return;
            var f = Enumerable.Repeat((byte)0xAA, 8).ToArray();
            f[0] = (byte)resp.Length; resp.CopyTo(f, 1);
            Receive(c, 0x7E8, f);
        }

        // A frame seen on bus c goes to the FIFO when the channel listens at the bus's baud and a filter (if any) passes it.
        void Receive(int c, uint id, byte[] data)
        {
            if (ch[c].Baud != BusBaud[c]) return;
            if (ch[c].Filters.Count > 0 && !ch[c].Filters.Values.Any(f => (f & 0x1FFFFFFF) == (id & 0x1FFFFFFF))) return;
            uint raw = id | (c == 1 ? 1u << 29 : 0);
            var rec = new byte[5 + data.Length];
            rec[0] = (byte)(4 + data.Length);
            BitConverter.GetBytes(raw).CopyTo(rec, 1);
            data.CopyTo(rec, 5);
            if (fifo.Count >= 4096) fifo.RemoveAt(0);
            fifo.Add(rec);
        }

        byte[] TakeFifo()
        {
            var p = new List<byte>();
            while (fifo.Count > 0 && p.Count + fifo[0].Length <= 1024) { p.AddRange(fifo[0]); fifo.RemoveAt(0); }
            return p.ToArray();
        }

        void BusLoop()
        {
            while (true)
            {
                Thread.Sleep(5);
                lock (sync)
                {
                    long now = clock.ElapsedMilliseconds;
                    for (int i = 0; i < Traffic.Length; i++)
                    {
                        if (now < due[i]) continue;
                        due[i] = Math.Max(due[i] + Traffic[i].period, now);
                        tick++;
                        int rpm = 800 + (int)(now / 10 % 3000);
                        byte[] d = Traffic[i].id switch
                        {
                            0x0C9 => new byte[] { (byte)(rpm >> 8), (byte)rpm, 0x00, (byte)(tick & 0x0F), 0x5A, 0x00, 0x00, 0x00 },
                            0x3E9 => new byte[] { (byte)(now / 1000 % 120), 0x00, 0x12, 0x34, 0x00, 0x00, (byte)tick, 0xFF },
                            _ => new byte[] { 0xFF, 0xFF, 0xFF, (byte)(rpm * 8), (byte)(rpm * 8 >> 8), 0xFF, 0xFF, 0xFF },
                        };
                        Receive(Traffic[i].ch, Traffic[i].id, d);
                    }
                    if (push && current != null && fifo.Count > 0)
                        current.Deliver(Reply(0x17, 0, TakeFifo()));
                }
            }
        }
    }

    /// <summary>The vehicle ECU behind the box (the serial device stand-in has one too): 0x10, 0x3E, 0x22 F190 = VIN,
    /// F188 = software number, F191 = hardware number, 0x09 02 = VIN, 0x19 02 = stored trouble codes (ISO 14229 records
    /// DTC high/mid/low + status), 0x14 FF FF FF clears them; any other request gets a negative answer.</summary>
    public sealed class SimulatedEcu
    {
        const string Software = "03L906018JK 0004", Hardware = "03L907309AE";
        readonly string vin;
        // P0401, P2002 and U0100 are in the server's table (UdsBasic/dtc.txt), P1570 is not
        readonly List<byte[]> dtcs = new() { new byte[] { 0x04, 0x01, 0x00, 0x09 }, new byte[] { 0x20, 0x02, 0x00, 0x08 }, new byte[] { 0xC1, 0x00, 0x87, 0x2B }, new byte[] { 0x15, 0x70, 0x00, 0x28 } };

        public SimulatedEcu(string vin) => this.vin = vin;

        public byte[] Answer(byte[] q)
        {
            byte[] Neg(byte code) => new byte[] { 0x7F, q[0], code };
            byte[] Did(string v) => new byte[] { 0x62, q[1], q[2] }.Concat(Encoding.ASCII.GetBytes(v)).ToArray();
            switch (q[0])
            {
                case 0x10: return q.Length == 2 ? new byte[] { 0x50, q[1], 0x00, 0x32, 0x01, 0xF4 } : Neg(0x13);
                case 0x3E: return q.Length == 2 ? new byte[] { 0x7E, q[1] } : Neg(0x13);
                case 0x22:
                    if (q.Length != 3) return Neg(0x13);
                    switch (q[1] << 8 | q[2])
                    {
                        case 0xF190: return Did(vin);
                        case 0xF188: return Did(Software);
                        case 0xF191: return Did(Hardware);
                    }
                    return Neg(0x31);
                case 0x09:
                    if (q.Length == 2 && q[1] == 0x02) return new byte[] { 0x49, 0x02, 0x01 }.Concat(Encoding.ASCII.GetBytes(vin)).ToArray();
                    return Neg(0x31);
                case 0x19 when q.Length == 3 && q[1] == 0x02:
                    return new byte[] { 0x59, 0x02, 0xFF }.Concat(dtcs.Where(d => (d[3] & q[2]) != 0).SelectMany(d => d)).ToArray();
                case 0x14 when q.Length == 4 && q[1] == 0xFF && q[2] == 0xFF && q[3] == 0xFF:
                    dtcs.Clear();
                    return new byte[] { 0x54 };
                default: return Neg(0x11);
            }
        }
    }
}
