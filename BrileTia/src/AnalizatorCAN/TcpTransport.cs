/*
 * Carries the ITransport byte stream over a TCP connection given as host:port. OpenAsync connects,
 * raises Connected on the thread pool and starts ReadLoop. ReadLoop forwards each received chunk
 * through BytesReceived until the peer closes, the token is cancelled or an error occurs. Its
 * finally block then closes that connection, clears the fields if they still hold it, and queues
 * Disconnected. CloseAsync only cancels and closes, so in this class Disconnected is raised only
 * from the read loop. SearchInterface finds a device over UDP and returns its address in the same
 * host:port form.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace AnalizatorCAN
{
    public class TcpTransport : ITransport
    {
        private TcpClient _client;
        private NetworkStream _stream;
        private CancellationTokenSource _cts;
        private Task _readTask;

        public event Action<byte[]> BytesReceived;
        public event Action<byte[]> BytesSend;
        public event Action<Exception> Error;
        public event Action<string> Connected;
        public event Action Disconnected;
        /// <summary>
        /// TcpClient.Connected reflects the socket's state as of its last I/O operation, not a live
        /// check of the peer.
        /// </summary>
        public bool IsOpen => _client?.Connected == true;

        public async Task OpenAsync(string address)
        {
            if (IsOpen) throw new InvalidOperationException("Already connected");

            try
            {
                // A missing or non-numeric port throws inside the try block. That error is
                // reported through Error rather than to the caller.
                var parts = address.Split(':');
                string host = parts[0];
                int port = int.Parse(parts[1]);

                _client = new TcpClient();
                await _client.ConnectAsync(host, port);
                _stream = _client.GetStream();
                // The handler is copied before queueing, so the callback uses the subscribers
                // present at connect time. Raising it on the thread pool lets the read loop start
                // without waiting for the handler.
                var connectedHandler = Connected;
                if (connectedHandler != null)
                    ThreadPool.QueueUserWorkItem(_ => connectedHandler(address));

                // The token source is created only after the connect succeeds. A failed open
                // therefore leaves no loop running.
                _cts = new CancellationTokenSource();
                _readTask = Task.Run(() => ReadLoop(_cts.Token));
            }
            catch (Exception ex)
            {
                Error?.Invoke(ex);
            }
        }

        public Task CloseAsync()
        {
            try
            {
                // Cancelling makes the pending ReadAsync throw OperationCanceledException. The
                // loop's finally block then raises Disconnected.
                _cts?.Cancel();
                _stream?.Close();
                _client?.Close();
                _stream = null;
                _client = null;
            }
            catch (Exception ex)
            {
                Error?.Invoke(ex);
            }
            return Task.CompletedTask;
        }

        public async Task WriteAsync(ReadOnlyMemory<byte> data)
        {
            // The guard throws to the caller when there is no connection. Failures during the
            // write itself go to Error instead.
            if (!IsOpen || _stream == null)
                throw new InvalidOperationException("Not connected");

            try
            {
                await _stream.WriteAsync(data);
            }
            catch (Exception ex)
            {
                Error?.Invoke(ex);
            }
        }

        private async Task ReadLoop(CancellationToken token)
        {
            var buf = new byte[4096];
            // The loop reads and closes only its own connection; one opened after a close is left
            // to its own loop.
            var stream = _stream;
            var client = _client;
            try
            {
                // The condition checks the field, so once CloseAsync clears _stream the loop stops
                // at its next iteration.
                while (!token.IsCancellationRequested && _stream != null)
                {
                    int len = await stream.ReadAsync(buf, 0, buf.Length, token);
                    // A read of zero bytes means the peer closed the connection.
                    if (len == 0)
                        break;

                    var data = new byte[len];
                    Buffer.BlockCopy(buf, 0, data, 0, len);
                    BytesReceived?.Invoke(data);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Error?.Invoke(ex);
            }
            finally
            {
                try
                {
                    stream?.Close();
                    client?.Close();
                }
                catch (Exception ex)
                {
                    Error?.Invoke(ex);
                }
                if (_stream == stream)
                {
                    _stream = null;
                    _client = null;
                }
                // Disconnected is queued on every way out of the loop, including cancellation and
                // errors.
                var disconnected = Disconnected;
                if (disconnected != null)
                    ThreadPool.QueueUserWorkItem(_ => disconnected());
            }
        }

        public async Task<string> SearchInterface()
        {
            var client = new UdpDiscoveryClient(45454);
            // Passes 1000 to DiscoverAsync and uses the first result. The returned string can be
            // passed straight to OpenAsync; it is null when no device was found.
            var devices = await client.DiscoverAsync(1000);
            var first = devices.FirstOrDefault();
            return first is not null ? $"{first.Ip}:{first.TcpPort}" : null;
        }
    }
}
