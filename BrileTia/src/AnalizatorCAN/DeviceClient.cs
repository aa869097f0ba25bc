using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace AnalizatorCAN
{
  /// <summary>
  /// Serializes request/response exchanges over the transport and raises CanReceived for CAN frames
  /// that arrive without a request.
  /// </summary>
  public class DeviceClient
  {
    private readonly ITransport _transport;
    private readonly IFrameParser _parser;
    public enum FrameKind
    {
      Response,
      Can,
      Event
    }

    /// <summary>
    /// Holds only one awaiting request; the semaphore keeps a second SendAsync from replacing it
    /// before the first is answered or times out.
    /// </summary>
    private TaskCompletionSource<Frame>? _pending;
    private byte _pendingCmd;
    public event Action<FrameCAN>? CanReceived;

    private readonly SemaphoreSlim _lock = new(1, 1);

    public DeviceClient(ITransport transport, IFrameParser parser)
    {
      _transport = transport;
      _parser = parser;

      _parser.FrameReceived += OnFrame;
    }

    public async Task<Frame> SendAsync(byte cmd, byte[] payload, int timeoutMs = 2000)
    {
      await _lock.WaitAsync();
      try
      {
        // Continuations run asynchronously so that completing the result from the parser callback
        // does not run the caller's code on the receive path.
        var tcs = new TaskCompletionSource<Frame>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        // Set before the write so a reply that arrives before WriteAsync returns still finds a
        // waiting request.
        _pending = tcs;
        _pendingCmd = cmd;

        var frame = FrameBuilder.Build(cmd, payload);
        await _transport.WriteAsync(frame);

        var completed = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs));

        // On timeout the request is cleared and the reply is dropped; a reply that arrives later
        // is not matched to the next command.
        if (completed != tcs.Task)
        {
          _pending = null;
          // The command byte is formatted as four hex digits, so 0x0A appears as 0x000A.
          throw new TimeoutException($"Timeout CMD: 0x{cmd:X4}");
        }

        return await tcs.Task;
      }
      finally
      {
        _pending = null;
        _lock.Release();
      }
    }

    private void OnFrame(Frame frame)
    {
      var kind = FrameRouter.GetKind(frame);

      // A response frame that arrives with no request waiting is discarded. The request is read
      // once, because SendAsync may clear it meanwhile.
      var pending = _pending;
      if (kind == FrameKind.Response && pending != null)
      {
        pending.TrySetResult(frame);
        return;
      }

      if (kind == FrameKind.Can)
      {
        var frames = ParseCanFrames(frame);

        foreach (var f in frames)
          CanReceived?.Invoke(f);

        // A 0x17 that answers GetFifoCan also completes that request.
        if (_pendingCmd == 0x17) _pending?.TrySetResult(frame);
        return;
      }
    }

    /// <summary>
    /// Payload is a series of records: length byte, 4-byte little-endian id, then length minus 4
    /// data bytes. A short or overrunning record stops parsing and keeps the frames read so far.
    /// </summary>
    private List<FrameCAN> ParseCanFrames(Frame frame)
    {
      var list = new List<FrameCAN>();

      if (frame.Payload == null || frame.Payload.Length < 5)
        return list;

      int i = 0;

      while (i < frame.Payload.Length)
      {
        if (i + 5 > frame.Payload.Length)
          break;

        byte len = frame.Payload[i];

        // Length must be at least 5, one id plus at least one data byte, so zero-length frames are
        // never produced.
        if (len < 5 || i + 1 + len > frame.Payload.Length)
          break;

        byte dlc = (byte)(len - 4);

        uint id =
            frame.Payload[i + 1] |
            ((uint)frame.Payload[i + 2] << 8) |
            ((uint)frame.Payload[i + 3] << 16) |
            ((uint)frame.Payload[i + 4] << 24);

        byte[] data = new byte[dlc];
        Array.Copy(frame.Payload, i + 5, data, 0, dlc);

        list.Add(new FrameCAN
        {
          Id = id,
          Dlc = dlc,
          Data = data,
          Timestamp = DateTime.UtcNow
        });

        // Skips the length byte as well as the length it holds; a record with len 6 takes 7 bytes.
        i += len + 1;
      }

      return list;
    }
    /// <summary>
    /// Sorts incoming frames by command byte into responses that complete SendAsync, CAN data, or
    /// events that OnFrame ignores.
    /// </summary>
    public static class FrameRouter
    {
      public static FrameKind GetKind(Frame f)
      {
        switch (f.Command)
        {
          case 0x17: // CAN
            return FrameKind.Can;

          case 0x03: // UDS1 response
          case 0x04: // UDS2 response
          case 0x08: // UDS1 function
          case 0x09: // UDS2 function
          case 0x0C: // filter CAN1
          case 0x0D: // filter CAN2
          case 0x00: // version
          case 0x05: // gpio
          case 0x06: // CAN1
          case 0x07: // CAN2
          case 0x0A: // deconfig CAN1
          case 0x0B: // deconfig CAN2
          case 0x16: // polling mode
          case 0xE2: // serial
          case 0x01:
          case 0x18:
          case 0x19:
          case 0x02:
          case 0x1A:
            return FrameKind.Response;

          default:
            return FrameKind.Event;
        }
      }
    }
  }

  /// <summary>
  /// Queues frames for sending on a background loop so callers never wait on the device.
  /// </summary>
  public class CanBusService
  {
    private readonly DeviceService _device;
    private CancellationTokenSource? _cts;

    public event Action<int, FrameCAN>? CanTransmitted;
    public CanBusService(DeviceService device)
    {
      _device = device;
    }

    private readonly ConcurrentQueue<(int ch, FrameCAN frame)> _txQueue = new();
    private readonly SemaphoreSlim _signal = new(0);

    public void Start()
    {
      _cts = new CancellationTokenSource();
      // The loop runs until Stop; nothing here keeps Start from launching a second loop.
      _ = Task.Run(() => TxLoop(_cts.Token));
    }
    public void Stop()
    {
      _cts?.Cancel();
    }

    public void Send(int channel, FrameCAN frame)
    {
      _txQueue.Enqueue((channel, frame));
      // One release per enqueue; the inner loop empties the queue, so extra signals only cause
      // empty passes.
      _signal.Release();
    }

    private async Task TxLoop(CancellationToken ct)
    {
      while (!ct.IsCancellationRequested)
      {
        try
        {
          await _signal.WaitAsync(ct);
        }
        catch
        {
          break;
        }

        while (_txQueue.TryDequeue(out var item))
        {
          try
          {
            // Channels other than 1 and 2 send nothing but still raise CanTransmitted.
            switch (item.ch)
            {
              case 1:
                await _device.SendCAN1Frame(item.frame);
                break;

              case 2:
                await _device.SendCAN2Frame(item.frame);
                break;
            }

            CanTransmitted?.Invoke(item.ch, item.frame);
          }
          catch
          {
            // TX failed (device busy / bus error)
          }
        }
      }
    }
  }

  public class BridgeInfo
  {
    public string Device { get; set; } = "";
    public string Ip { get; set; } = "";
    public int TcpPort { get; set; }
  }

  /// <summary>
  /// Finds bridges by broadcasting a text request on every IPv4 subnet and reading the JSON
  /// replies.
  /// </summary>
  public class UdpDiscoveryClient
  {
    private readonly int _port;
    private const string DISCOVERY_MSG = "DISCOVER_BRIDGE";

    /// <summary>
    /// Creates a new instance of UdpDiscoveryClient.
    /// </summary>
    /// <param name="port">The remote port to send packets to during broadcast.</param>
    public UdpDiscoveryClient(int port)
    {
      _port = port;
    }

    /// <summary>
    /// Sends a UDP discovery packet on all local network interfaces and waits for responses.
    /// </summary>
    /// <param name="timeoutMs">How long to wait for responses (in milliseconds).</param>
    public async Task<List<BridgeInfo>> DiscoverAsync(int timeoutMs = 1000)
    {
      var results = new List<BridgeInfo>();
      using var udp = new UdpClient();
      udp.EnableBroadcast = true;

      var request = Encoding.UTF8.GetBytes(DISCOVERY_MSG);

      // foreach local NIC, calculate its subnet broadcast and send
      foreach (var ep in GetBroadcastEndpoints(_port))
      {
        await udp.SendAsync(request, request.Length, ep);
      }

      var start = DateTime.Now;
      // Collects every reply within the window rather than returning at the first; polling
      // Available with a 50 ms delay avoids blocking on ReceiveAsync once the time is up.
      while ((DateTime.Now - start).TotalMilliseconds < timeoutMs)
      {
        if (udp.Available > 0)
        {
          var rsp = await udp.ReceiveAsync();
          try
          {
              var json = Encoding.UTF8.GetString(rsp.Buffer);
              var info = JsonSerializer.Deserialize<BridgeInfo>(json);
              if (info != null)
              {
                  // The address comes from the sender of the packet and replaces whatever the JSON
                  // held.
                  info.Ip = rsp.RemoteEndPoint.Address.ToString();
                  results.Add(info);
              }
          }
          catch { /* ignore malformed */ }
          continue;
        }
        await Task.Delay(50);
      }
      return results;
    }

    /// <summary>
    /// Computes all IPv4 broadcast endpoints across local network interfaces.
    /// </summary>
    /// <param name="port">The UDP port to use in each endpoint.</param>
    /// <returns>Enumerable of broadcast IPEndPoints.</returns>
    private IEnumerable<IPEndPoint> GetBroadcastEndpoints(int port)
    {
      foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
      {
        if (ni.OperationalStatus != OperationalStatus.Up)
          continue;

        var props = ni.GetIPProperties();
        foreach (var uni in props.UnicastAddresses)
        {
          if (uni.Address.AddressFamily != AddressFamily.InterNetwork)
            continue;     // skip non-IPv4

          var ip = uni.Address;
          var mask = uni.IPv4Mask;
          if (mask == null)
            continue;

          // compute broadcast address
          var broadcast = GetBroadcast(ip, mask);
          yield return new IPEndPoint(broadcast, port);
        }
      }
    }

    private IPAddress GetBroadcast(IPAddress ip, IPAddress mask)
    {
      var ipBytes = ip.GetAddressBytes();
      var maskBytes = mask.GetAddressBytes();
      var broadcast = new byte[4];

      for (int i = 0; i < 4; i++)
        broadcast[i] = (byte)(ipBytes[i] | ~maskBytes[i]);

      return new IPAddress(broadcast);
    }
  }
}

namespace MsgBox {
    class MessageBox : Window {
        public MessageBox() {
            buttonPanel = new StackPanel() { HorizontalAlignment = HorizontalAlignment.Center, Orientation = Orientation.Horizontal, Margin = new(0, 20, 0, 0) };
            text = new TextBlock() { HorizontalAlignment = HorizontalAlignment.Center };
            CanResize = false;
            Width = 600;
            Height = 200;
            Content = new StackPanel() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Children = { text, buttonPanel } };
        }
        public static Task<N.C.MessageBoxResult> Show(Window parent, string text, string title, N.C.MessageBoxButtons buttons) {
            N.C.MessageBoxResult res = N.C.MessageBoxResult.Ok;
            var msgbox = new MessageBox() { Title = title };
            msgbox.text.Text = text;
            // With def set, this button's result becomes the value returned if the window is
            // closed without a click; the last default added wins, so OkCancel and YesNoCancel
            // default to Cancel.
            void button(string caption, N.C.MessageBoxResult r, bool def = false) {
                var b = new Button() { Content = caption, Margin = new Thickness(10), Width = 100, HorizontalContentAlignment = HorizontalAlignment.Center };
                b.Click += (_, _) => {
                    res = r;
                    msgbox.Close();
                };
                msgbox.buttonPanel.Children.Add(b);
                if (def) {
                    res = r;
                }
            }
            if (buttons == N.C.MessageBoxButtons.Ok || buttons == N.C.MessageBoxButtons.OkCancel) {
                button("Ok", N.C.MessageBoxResult.Ok, true);
            }
            if (buttons == N.C.MessageBoxButtons.YesNo || buttons == N.C.MessageBoxButtons.YesNoCancel) {
                button("Yes", N.C.MessageBoxResult.Yes);
                button("No", N.C.MessageBoxResult.No, true);
            }
            if (buttons == N.C.MessageBoxButtons.OkCancel || buttons == N.C.MessageBoxButtons.YesNoCancel) {
                button("Cancel", N.C.MessageBoxResult.Cancel, true);
            }

            var tcs = new TaskCompletionSource<N.C.MessageBoxResult>();
            // The result is delivered on Closed, so closing from the title bar still completes the
            // task.
            msgbox.Closed += (a, b) => tcs.TrySetResult(res);

            if (parent != null) {
                msgbox.ShowDialog(parent);
            } else {
                msgbox.Show();
            }
            return tcs.Task;
        }
        StackPanel buttonPanel;
        TextBlock text;
    }
}
