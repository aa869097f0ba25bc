/*
 * Puts N.WinUsbPort behind ITransport. OpenAsync opens the port and starts ReadLoop as a
 * background task. ReadLoop hands each non-empty read to BytesReceived as a new array, and
 * CloseAsync cancels the loop and releases the port. The Task-returning members finish
 * synchronously. Apart from the open and not-open guards, which throw InvalidOperationException,
 * failures are reported through Error.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace AnalizatorCAN
{
    public class SerialTransport : ITransport
    {
        private N.WinUsbPort _link;
        private CancellationTokenSource _cts;
        private Task _readTask;

        public event Action<byte[]> BytesReceived;
        public event Action<byte[]> BytesSend;
        public event Action<Exception> Error;
        public event Action<string> Connected;
        public event Action Disconnected;

        public bool IsOpen => _link?.IsOpen == true;

        public Task OpenAsync(string address)
        {
            if (IsOpen) throw new InvalidOperationException("Port already open");

            // Each open gets a new token source, so the token an earlier CloseAsync cancelled
            // cannot stop the new loop.
            _cts = new CancellationTokenSource();
            _link = new N.WinUsbPort();
            try
            {
                _link.Open();
                // If a Connected handler throws, the exception is reported through Error and the
                // read loop is never started.
                Connected?.Invoke("BrileTia");
            }
            catch (Exception ex)
            {
                Error?.Invoke(ex);
                // After a failure _link is still set but not open, so IsOpen stays false and
                // OpenAsync can be called again.
                return Task.CompletedTask;
            }

            _readTask = Task.Run(() => ReadLoop(_cts.Token));
            return Task.CompletedTask;
        }

        public Task CloseAsync()
        {
            try
            {
                // Cancelling stops ReadLoop at its next check. Setting _link to null also stops it
                // through the null test.
                _cts?.Cancel();
                _link?.Close();
                _link?.Dispose();
                _link = null;
                Disconnected?.Invoke();
            }
            catch (Exception ex)
            {
                Error?.Invoke(ex);
            }
            return Task.CompletedTask;
        }

        public Task WriteAsync(ReadOnlyMemory<byte> data)
        {
            if (!IsOpen) throw new InvalidOperationException("Port not open");

            try
            {
                // BytesSend receives its own copy before the write, so it fires even when the
                // write then fails.
                BytesSend?.Invoke(data.ToArray());
                _link.Write(data.ToArray(), 0, data.Length);
            }
            catch (Exception ex)
            {
                Error?.Invoke(ex);
            }
            return Task.CompletedTask;
        }

        private void ReadLoop(CancellationToken token)
        {
            // One receive buffer is reused for every read. Each read is copied out, so handlers
            // may keep the array they get.
            byte[] buf = new byte[4096];

            while (!token.IsCancellationRequested)
            {
                int len = 0;
                try
                {
                    if (_link == null || !_link.IsOpen)
                        break;

                    len = _link.Read(buf, 0, buf.Length);

                    if (len > 0)
                    {
                        byte[] data = new byte[len];
                        Buffer.BlockCopy(buf, 0, data, 0, len);
                        BytesReceived?.Invoke(data);
                    }
                }
                catch (TimeoutException)
                {
                    // нормальное поведение для полу-дуплексного устройства
                }
                catch (Exception ex)
                {
                    // Any other exception ends the loop for good. Reading resumes only after the
                    // transport is closed and opened again.
                    Error?.Invoke(ex);
                    break;
                }
            }
        }

        public Task<string> SearchInterface()
        {
            // Returns the first device name, or null when the list is empty.
            return Task.FromResult(GetPorts().FirstOrDefault());
        }

        public List<string> GetPorts()
        {
            return N.WinUsbPort.GetDeviceNames();
        }
    }
}
