/*
 * Rebuilds frames from byte chunks that may be split anywhere. PushBytes appends each chunk to a
 * shared buffer, and Process then finds the 0xCC 0x33 marker, reads the header and waits until the
 * length field says the whole frame has arrived. It then raises FrameReceived with the decoded
 * fields and removes those bytes. Partial frames stay buffered between calls, so chunks must be
 * pushed in the order they arrived.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static AnalizatorCAN.DeviceService;

namespace AnalizatorCAN
{
    /// <summary>
    /// A plain data holder with no logic. Data starts as eight zero bytes, whatever Dlc is.
    /// </summary>
    public class FrameCAN
    {
        public uint Id { get; set; }                // для CAN
        public byte Dlc { get; set; }               // длина данных 0..8
        public DateTime Timestamp { get; set; }
        public byte[] Data { get; set; } = new byte[8]; // всегда массив длины 8
    }

    public class FrameParser : IFrameParser
    {
        private readonly List<byte> _buffer = new();
        public event Action<Frame> FrameReceived;

        public void PushBytes(byte[] data)
        {
            _buffer.AddRange(data);
            Process();
        }

        /// <summary>
        /// Loops so that every complete frame in the buffer is raised, even several from one chunk.
        /// It returns as soon as more bytes are needed.
        /// </summary>
        private void Process()
        {
            while (true)
            {
                // ждём минимум заголовок + 2 CRC
                if (_buffer.Count < 8)
                    return;

                // ищем начало пакета 0xCC 0x33
                int idx = FindCC33();
                if (idx < 0)
                {
                    // не нашли ничего → очищаем буфер, чтобы не накапливать мусор (trailing 0xCC may start the next marker)
                    _buffer.RemoveRange(0, _buffer[^1] == 0xCC ? _buffer.Count - 1 : _buffer.Count);
                    return;
                }

                // Dropping the junk can leave fewer than 8 bytes, which is why the header length
                // is checked again afterwards.
                if (idx > 0)
                {
                    // удаляем мусор перед маркером
                    _buffer.RemoveRange(0, idx);
                }

                // теперь первый байт = 0xCC, второй = 0x33

                if (_buffer.Count < 8)
                    return;

                // парсим поля
                int pos = 2;

                byte command = _buffer[pos++];
                // The high four bits of the error byte are dropped before the cast.
                ProtocolError error = (ProtocolError)(_buffer[pos++] & 0x0F);

                // Length and CRC are little-endian: bytes 05 00 give dataLength 5, so fullSize is
                // 13.
                ushort dataLength =
                    (ushort)((_buffer[pos + 1] << 8) | _buffer[pos]);
                pos += 2;

                ushort crc16 =
                    (ushort)((_buffer[pos + 1] << 8) | _buffer[pos]);
                pos += 2;

                int fullSize = 8 + dataLength;

                // если пакет ещё не полностью в буфере → ждём следующего PushBytes()
                if (_buffer.Count < fullSize)
                    return;

                // поля
                byte[] payload = _buffer.Skip(8).Take(dataLength).ToArray();
                byte[] raw = _buffer.Take(fullSize).ToArray();

                // Handlers run synchronously on the thread that called PushBytes. They run before
                // the frame's bytes leave the buffer, and the stored CRC is passed on exactly as
                // read.
                FrameReceived?.Invoke(new Frame
                {
                    Command = command,
                    Error = error,
                    Length = dataLength,
                    Crc = crc16,
                    Payload = payload,
                    Raw = raw,
                });

                _buffer.RemoveRange(0, fullSize);
            }
        }

        /// <summary>
        /// Returns the index of the first 0xCC that is directly followed by 0x33, or -1. A 0xCC in
        /// the last position never counts as a match.
        /// </summary>
        private int FindCC33()
        {
            for (int i = 0; i < _buffer.Count - 1; i++)
            {
                if (_buffer[i] == 0xCC && _buffer[i + 1] == 0x33)
                    return i;
            }
            return -1;
        }
    }
}
