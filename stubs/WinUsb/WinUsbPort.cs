// Stand-in for the BrileTia box's WinUSB link (WinUSB exists only on Windows and no box is attached here).
// It is a placeholder that lets N build; the box stand-in answers behind it.
namespace N
{
    public class WinUsbPort : IDisposable
    {
        public string PortName { get; private set; } = "";
        public bool IsOpen { get; private set; }
        public static List<string> GetDeviceNames() => new List<string>();
        public void Open() { IsOpen = true; }
        public void Close() { IsOpen = false; }
        public void Dispose() => Close();
        public int Read(byte[] buffer, int offset, int count) => throw new TimeoutException();
        public void Write(byte[] buffer, int offset, int count) { }
        public void DiscardInBuffer() { }
    }
}
