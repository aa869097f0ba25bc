// Stand-in for the BrileTia box's WinUSB link (WinUSB exists only on Windows and no box is attached here).
// Bytes written go to the simulated box in BoxSimulator.cs; its replies and pushed CAN data come back through Read.
using System.Collections.Concurrent;

namespace N
{
    public class WinUsbPort : IDisposable
    {
        const int ReadTimeoutMs = 50;
        readonly ConcurrentQueue<byte[]> inbox = new();
        readonly SemaphoreSlim signal = new(0);
        byte[] chunk = Array.Empty<byte>();
        int chunkPos;

        public string PortName { get; private set; } = "";
        public bool IsOpen { get; private set; }

        public static List<string> GetDeviceNames() => new List<string> { BoxSimulator.DeviceName };

        public void Open()
        {
            if (IsOpen) return;
            PortName = BoxSimulator.DeviceName;
            IsOpen = true;
            BoxSimulator.Box.Attach(this);
        }

        public void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            BoxSimulator.Box.Detach(this);
        }

        public void Dispose() => Close();

        public int Read(byte[] buffer, int offset, int count)
        {
            if (!IsOpen) throw new InvalidOperationException("WinUSB link is closed");
            if (chunkPos >= chunk.Length)
            {
                // Waits through a task so a blocked thread-pool reader lets the pool add threads.
                if (!signal.WaitAsync(ReadTimeoutMs).GetAwaiter().GetResult() || !inbox.TryDequeue(out var next))
                    throw new TimeoutException("No data from the box");
                chunk = next;
                chunkPos = 0;
            }
            int n = Math.Min(count, chunk.Length - chunkPos);
            Array.Copy(chunk, chunkPos, buffer, offset, n);
            chunkPos += n;
            return n;
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (!IsOpen) throw new IOException("WinUSB link is closed");
            BoxSimulator.Box.FromHost(this, buffer.AsSpan(offset, count).ToArray());
        }

        public void DiscardInBuffer()
        {
            chunk = Array.Empty<byte>();
            while (signal.Wait(0)) inbox.TryDequeue(out _);
        }

        internal void Deliver(byte[] data)
        {
            if (!IsOpen) return;
            inbox.Enqueue(data);
            signal.Release();
        }
    }
}
