/*
 * Owns the single WinUSB link to the device and implements the framing every command uses. Each
 * frame is an 8-byte header of four 16-bit fields (marker, command, payload length, CRC-16 of the
 * payload) followed by the payload, written as one buffer. Replies are read header first, then
 * exactly the announced payload length, under readLock, with a two-second deadline per read call.
 * A background loop can deliver unrequested frames to OnDataReceived, and a status loop started
 * with the singleton reports link state every two seconds. Sends are rejected and reads return
 * empty until OpenPort has opened the link.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace N
{
    /// <summary>
    /// Zarządza połączeniem BrileTia Box przez WinUSB.
    /// </summary>
    public class PortManager
    {
        /// <summary>
        /// Created on the first Instance call and never replaced afterwards.
        /// </summary>
        private static PortManager? instance;
        /// <summary>
        /// Null while closed. OpenPort replaces it, and ClosePort disposes and clears it.
        /// </summary>
        private WinUsbPort? link;
        /// <summary>
        /// Controls the background receive loop; replaced on each ReceivingStart.
        /// </summary>
        private CancellationTokenSource? receiveCts;
        // Łącze czyta naraz jeden wątek: odbiór w tle (Receive) nie zabiera ramek komendzie czekającej na odpowiedź.
        private readonly object readLock = new object();

        /// <summary>
        /// Raised from the background loop's thread for each non-empty frame; handlers receive
        /// header plus payload.
        /// </summary>
        public event Action<byte[]>? OnDataReceived;

        // --- Singleton ---
        public static PortManager Instance()
        {
            // The status loop starts once with the singleton and never stops. Every two seconds it
            // passes a PortInfo to ChangeStatus on a thread-pool thread.
            if (instance == null)
            {
                instance = new PortManager();
                // Task obsługujący cykliczne sprawdzanie statusu (wywołanie zwrotne do UI).
                _ = Task.Run(() =>
                {
                    while (true)
                    {
                        var portInfo = instance.Status();
                        C.ChangeStatus?.Invoke(portInfo);
                        Thread.Sleep(2000);
                    }
                });
            }
            return instance;
        }

        // --- Obsługa Portu ---

        public List<string> GetPorts() => WinUsbPort.GetDeviceNames();

        /// <summary>
        /// Always closes any previous link first, which also stops the receive loop. Returns "OK"
        /// when the new link is open, "BAD" when Open returned without opening it, or the exception
        /// message; callers in BrileTiaBox ignore the result.
        /// </summary>
        public string OpenPort(string portName, bool withReceive)
        {
            ClosePort();

            try
            {
                // BrileTia używa WinUSB; portName jest ignorowany.
                link = new WinUsbPort();
                link.Open();

                // The loop is started before the open check. If the link is not open, its
                // condition fails at once and it ends.
                if (withReceive) ReceivingStart();

                if (link.IsOpen)
                {
                    C.LogInfo("WinUSB open: BrileTia");
                    return "OK";
                }

                C.Log($"BrileTia interface is closed");
                return "BAD";
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return ex.Message;
            }
        }

        public void ReceivingStart()
        {
            // Any running loop is cancelled first, so at most one loop keeps running. Cancellation
            // is checked between frames, so a Receive in progress finishes first, up to about two
            // seconds on timeout.
            receiveCts?.Cancel();
            receiveCts = new CancellationTokenSource();
            var token = receiveCts.Token;

            Task.Run(() =>
            {
                // The loop also ends when the link closes. It holds readLock only inside each
                // Receive, so SendAndReciveCommand can get the lock between frames.
                while (!token.IsCancellationRequested && link?.IsOpen == true)
                {
                    var data = Receive();
                    if (data.Length > 0)
                        OnDataReceived?.Invoke(data);
                }
            }, token);
        }

        public void ReceivingStop()
        {
            receiveCts?.Cancel();
            receiveCts = null;
        }

        /// <summary>
        /// If Close or Dispose throws, the error is printed and link keeps its old value.
        /// </summary>
        public void ClosePort()
        {
            try
            {
                ReceivingStop();
                if (link == null) return;

                if (link.IsOpen)
                    link.Close();

                link.Dispose();
                link = null;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        public PortInfo Status()
        {
            try
            {
                // "Unknown" marks the absence of a link. An exception is reported through PortName
                // with an "Error: " prefix.
                if (link == null)
                    return new PortInfo { PortName = "Unknown", ConnectionStatus = false };

                return new PortInfo
                {
                    PortName = link.PortName,
                    ConnectionStatus = link.IsOpen
                };
            }
            catch (Exception ex)
            {
                return new PortInfo { PortName = "Error: " + ex.Message, ConnectionStatus = false };
            }
        }

        // --- Wysyłanie / Odbieranie Protokołu BrileTia ---

        public void SendCommand(UInt16 command, byte[] payload)
        {
            // Fire-and-forget: it takes no lock and does no read, so any reply stays in the input
            // for a later Receive or ClearInputBuf. Errors are logged, never thrown.
            if (link == null || !link.IsOpen)
            {
                C.LogInfo("WinUSB TX rejected: port closed");
                return;
            }

            try
            {
                C.Log($"WinUSB TX cmd=0x{command:X4} {HexPreview(payload)}");
                var package = new BrileTiaBox_Protocol_Package(command, payload);
                package.ToSend(link);
            }
            catch (Exception ex)
            {
                C.LogInfo("WinUSB TX error: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends and reads the reply inside one readLock, so the background loop cannot take the
        /// response. Returns header plus payload (11 bytes for a 3-byte payload), or an empty array
        /// on a closed port, timeout, short data or any other error. GetPayload turns that empty
        /// array into an empty payload.
        /// </summary>
        public byte[] SendAndReciveCommand(UInt16 command, byte[] payload)
        {
            if (link == null || !link.IsOpen)
            {
                C.LogInfo("WinUSB TX rejected: port closed");
                return Array.Empty<byte>();
            }

            try
            {
                lock (readLock)
                {
                    // 1. Wyślij dane
                    C.Log($"WinUSB TX cmd=0x{command:X4} {HexPreview(payload)}");
                    var package = new BrileTiaBox_Protocol_Package(command, payload);
                    package.ToSend(link);

                    // 2. Odbierz Nagłówek (8 bajtów)
                    byte[] header = ReadBytes(8);
                    if (header.Length < 8)
                        throw new InvalidDataException("Incomplete header received.");

                    UInt16 marker = BitConverter.ToUInt16(header, 0);
                    UInt16 respCommand = BitConverter.ToUInt16(header, 2);
                    // The length comes from bytes 4 and 5. Up to 65535 payload bytes are then
                    // read, with a fresh two-second deadline.
                    UInt16 payloadLength = BitConverter.ToUInt16(header, 4);
                    UInt16 payloadCrc = BitConverter.ToUInt16(header, 6);

                    // 3. Odbierz Payload
                    byte[] receivedPayload = payloadLength > 0 ? ReadBytes(payloadLength) : Array.Empty<byte>();
                    if (receivedPayload.Length < payloadLength)
                        throw new InvalidDataException("Incomplete payload received.");

                    C.Log($"WinUSB RX cmd=0x{respCommand:X4} len={payloadLength} {HexPreview(receivedPayload)}");
                    return header.Concat(receivedPayload).ToArray();
                }
            }
            catch (TimeoutException ex)
            {
                C.LogInfo("WinUSB RX timeout: " + ex.Message);
                return Array.Empty<byte>();
            }
            catch (InvalidDataException ex)
            {
                C.LogInfo("WinUSB RX format: " + ex.Message);
                return Array.Empty<byte>();
            }
            catch (Exception ex)
            {
                C.LogInfo("WinUSB RX error: " + ex.Message);
                return Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Shows at most the first 32 bytes: a 40-byte array yields "len=40 " plus 32
        /// hyphen-separated hex bytes and " ...".
        /// </summary>
        private static string HexPreview(byte[] data)
        {
            if (data == null || data.Length == 0) return "len=0";
            int count = Math.Min(data.Length, 32);
            var preview = BitConverter.ToString(data, 0, count);
            return data.Length > count ? $"len={data.Length} {preview} ..." : $"len={data.Length} {preview}";
        }

        /// <summary>
        /// Reads one whole frame under readLock with the same framing as SendAndReciveCommand and
        /// logs it in hex. Every error becomes an empty array, which the background loop ignores.
        /// </summary>
        public byte[] Receive()
        {
            if (link == null || !link.IsOpen)
            {
                C.Log("COM Port == null");
                return Array.Empty<byte>();
            }

            try
            {
                lock (readLock)
                {
                    byte[] header = ReadBytes(8);
                    if (header.Length < 8)
                        throw new InvalidDataException("Incomplete header received.");

                    // Parsowanie nagłówka Little-Endian (Standard x86/x64)
                    UInt16 marker = BitConverter.ToUInt16(header, 0);
                    UInt16 command = BitConverter.ToUInt16(header, 2);
                    UInt16 payloadLength = BitConverter.ToUInt16(header, 4);
                    UInt16 payloadCrc = BitConverter.ToUInt16(header, 6);

                    byte[] payload = payloadLength > 0 ? ReadBytes(payloadLength) : Array.Empty<byte>();
                    if (payload.Length < payloadLength)
                        throw new InvalidDataException("Incomplete payload received.");

                    string headerHex = BitConverter.ToString(header).Replace("-", "");
                    string payloadHex = payload.Length > 0 ? BitConverter.ToString(payload).Replace("-", "") : "";
                    string fullHex = payload.Length > 0 ? headerHex + " " + payloadHex : headerHex;

                    C.Log("-> Rece: " + fullHex);

                    return header.Concat(payload).ToArray();
                }
            }
            catch (TimeoutException ex)
            {
                C.Log("Timeout during receive: " + ex.Message);
                return Array.Empty<byte>();
            }
            catch (InvalidDataException ex)
            {
                C.Log("Data format error: " + ex.Message);
                return Array.Empty<byte>();
            }
            catch (Exception ex)
            {
                C.Log("Unexpected error in Receive: " + ex.ToString());
                return Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Keeps reading until count bytes arrive, and the two-second deadline covers the whole
        /// call, not each read. Zero-byte reads and timeouts from the link sleep 1 ms and retry, so
        /// a silent device costs about two seconds before TimeoutException. A closed link throws
        /// InvalidOperationException, which callers catch as a generic error.
        /// </summary>
        private byte[] ReadBytes(int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            int maxTimeoutMs = 2000;
            var start = DateTime.Now;

            while (offset < count)
            {
                if ((DateTime.Now - start).TotalMilliseconds > maxTimeoutMs)
                    throw new TimeoutException($"Timeout while reading {count} bytes from BrileTia. Only {offset} read.");

                if (link == null || !link.IsOpen)
                    throw new InvalidOperationException("Interfejs BrileTia nie jest otwarty.");

                try
                {
                    int bytesRead = link.Read(buffer, offset, count - offset);
                    if (bytesRead == 0)
                        Thread.Sleep(1);
                    else
                        offset += bytesRead;
                }
                catch (TimeoutException)
                {
                    Thread.Sleep(1);
                }
            }
            return buffer;
        }

        /// <summary>
        /// Does nothing while no link exists. FirmwareUpdate uses it to drop whatever arrived
        /// during the wait after the first chunk.
        /// </summary>
        public void ClearInputBuf() => link?.DiscardInBuffer();

        /// <summary>
        /// Handlers accumulate, so registering the same callback twice makes it run twice per
        /// frame.
        /// </summary>
        public void SetCallback(Action<byte[]> callback)
        {
            OnDataReceived += callback;
        }

        // --- Struktury Protokołu ---

        public struct BrileTiaBox_Protocol_Header
        {
            private UInt16 marker;
            private UInt16 command;
            private UInt16 payload_Length;
            private UInt16 payload_CRC;

            public BrileTiaBox_Protocol_Header(UInt16 command, byte[] payload)
            {
                // The marker 0x55AA serializes as bytes AA 55 on a little-endian host.
                this.marker = 0x55AA;
                this.command = command;
                this.payload_Length = (UInt16)(payload?.Length ?? 0);
                // An empty or null payload keeps CRC 0 rather than the 0xFFFF seed.
                this.payload_CRC = 0;

                if (this.payload_Length != 0)
                {
                    payload_CRC = CRC16(0xFFFF, payload, this.payload_Length);
                }
            }

            public UInt16 Marker => marker;
            public UInt16 Command => command;
            public UInt16 Payload_Length => payload_Length;
            public UInt16 Payload_CRC => payload_CRC;

            /// <summary>
            /// Bitwise CRC-16 with reflected polynomial 0xA001; seeded with 0xFFFF, as in the
            /// constructor, it is the CRC-16/MODBUS variant. Only the first len bytes of buf are
            /// covered.
            /// </summary>
            public static UInt16 CRC16(UInt16 initial, byte[] buf, UInt16 len)
            {
                UInt16 crc = initial;
                for (UInt16 pos = 0; pos < len; pos++)
                {
                    crc ^= buf[pos];
                    for (byte i = 8; i != 0; i--)
                    {
                        if ((crc & 0x0001) != 0)
                        {
                            crc >>= 1;
                            crc ^= 0xA001;
                        }
                        else
                        {
                            crc >>= 1;
                        }
                    }
                }
                return crc;
            }

            // Little-Endian
            public byte[] ToBytes()
            {
                // BitConverter follows the host byte order, so this little-endian layout holds on
                // little-endian machines.
                byte[] result = new byte[8];
                BitConverter.GetBytes(marker).CopyTo(result, 0);
                BitConverter.GetBytes(command).CopyTo(result, 2);
                BitConverter.GetBytes(payload_Length).CopyTo(result, 4);
                BitConverter.GetBytes(payload_CRC).CopyTo(result, 6);
                return result;
            }
        }

        public struct BrileTiaBox_Protocol_Package
        {
            public BrileTiaBox_Protocol_Header Header { get; }
            public byte[] Payload { get; }

            public BrileTiaBox_Protocol_Package(UInt16 command, byte[] payload)
            {
                // A null payload throws here; commands without data must pass an empty array.
                Payload = payload ?? throw new ArgumentNullException(nameof(payload));
                Header = new BrileTiaBox_Protocol_Header(command, payload);
            }

            public static byte[] GetPayload(byte[] package)
            {
                // Frames of 8 bytes or fewer, including the empty array returned on failure, give
                // an empty payload. Otherwise everything after the header is returned without
                // checking the length field.
                if (package == null || package.Length <= 8)
                    return new byte[0];

                return package.Skip(8).ToArray();
            }


            public void ToSend(WinUsbPort link)
            {
                byte[] headerBytes = Header.ToBytes();

                // Łączymy nagłówek i payload w jeden bufor dla 1 wywołania USB
                byte[] fullPacket = headerBytes.Concat(Payload).ToArray();

                link.Write(fullPacket, 0, fullPacket.Length);
            }
        }
    }
}
