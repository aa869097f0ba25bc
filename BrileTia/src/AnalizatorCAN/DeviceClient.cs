/*
 * Turns a byte-oriented device link into awaitable request/response calls and a stream of received
 * CAN frames. SendAsync builds a frame, writes it through the transport and parks a
 * TaskCompletionSource in _pending. The parser's FrameReceived callback, OnFrame, classifies each
 * incoming frame with FrameRouter. It then either completes that pending request or, for FIFO
 * frames, unpacks the CAN records and raises CanReceived. A semaphore allows only one outstanding
 * request, so any reply classed as Response completes whichever request is waiting, without its
 * command being matched.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using static AnalizatorCAN.DeviceService;

namespace AnalizatorCAN
{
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

    private TaskCompletionSource<Frame>? _pending;
    /// <summary>
    /// Not cleared when a request ends; the FIFO branch of OnFrame relies on _pending being null at
    /// that point.
    /// </summary>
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
      // Serializes callers: a second request waits here until the first has been answered or has
      // timed out.
      await _lock.WaitAsync();
      try
      {
        // Asynchronous continuations keep the waiting caller from running inline on the parser's
        // thread inside TrySetResult.
        var tcs = new TaskCompletionSource<Frame>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        _pending = tcs;
        _pendingCmd = cmd;

        var frame = FrameBuilder.Build(cmd, payload);
        await _transport.WriteAsync(frame);

        // If the delay finishes first, the request fails even if a reply comes later, and that
        // late reply finds no pending request.
        var completed = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs));

        if (completed != tcs.Task)
        {
          _pending = null;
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
        if (_pendingCmd == (byte)ProtocolCommand.CANGetFifo) _pending?.TrySetResult(frame);
        return;
      }
    }

    /// <summary>
    /// The payload holds back-to-back records, each made of a length byte, a little-endian 4-byte
    /// ID and len-4 data bytes, and each taking len+1 bytes. For example, length 0x0C gives 8 data
    /// bytes and a 13-byte record. Parsing stops at the first record with a length under 5 or one
    /// that runs past the payload, and keeps the records already read.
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

        // The timestamp is the host time of parsing, so all records of one FIFO reply get nearly
        // the same value.
        list.Add(new FrameCAN
        {
          Id = id,
          Dlc = dlc,
          Data = data,
          Timestamp = DateTime.UtcNow
        });

        i += len + 1;
      }

      return list;
    }
    public static class FrameRouter
    {
      /// <summary>
      /// Commands not listed here, including Error (0xFF) and the UART commands, are classed as
      /// Event, which OnFrame ignores; a request answered that way therefore ends in a timeout.
      /// </summary>
      public static FrameKind GetKind(Frame f)
      {
        switch (f.Command)
        {
          case (byte)ProtocolCommand.CANGetFifo: // CAN
            return FrameKind.Can;

          case (byte)ProtocolCommand.SendUDS1: // UDS1 response
          case (byte)ProtocolCommand.SendUDS2: // UDS2 response
          case (byte)ProtocolCommand.UDS1Config: // UDS1 function
          case (byte)ProtocolCommand.UDS2Config: // UDS2 function
          case (byte)ProtocolCommand.CAN1FilterActivate: // filter CAN1
          case (byte)ProtocolCommand.CAN2FilterActivate: // filter CAN2
          case (byte)ProtocolCommand.Version: // version
          case (byte)ProtocolCommand.GpioSet: // gpio
          case (byte)ProtocolCommand.CAN1Config: // CAN1
          case (byte)ProtocolCommand.CAN2Config: // CAN2
          case (byte)ProtocolCommand.CAN1Deconfig: // deconfig CAN1
          case (byte)ProtocolCommand.CAN2Deconfig: // deconfig CAN2
          case (byte)ProtocolCommand.CANRxMode: // polling mode
          case (byte)ProtocolCommand.ReadSerial: // serial
          case (byte)ProtocolCommand.SendFrameCAN1:
          case (byte)ProtocolCommand.ClearFifoCAN:
          case (byte)ProtocolCommand.SendFramesCAN1:
          case (byte)ProtocolCommand.SendFrameCAN2:
          case (byte)ProtocolCommand.SendFramesCAN2:
            return FrameKind.Response;

          default:
            return FrameKind.Event;
        }
      }
    }
  }
}
