/*
 * Sends CAN frames in the background. Send puts a channel and frame on a queue and releases a
 * semaphore. The loop started by Start waits on that semaphore, drains the queue in order and
 * passes each frame to the device for channel 1 or 2, raising CanTransmitted once a send
 * completes. Stop cancels the wait, which ends the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace AnalizatorCAN
{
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
      _ = Task.Run(() => TxLoop(_cts.Token));
    }
    public void Stop()
    {
      _cts?.Cancel();
    }

    public void Send(int channel, FrameCAN frame)
    {
      _txQueue.Enqueue((channel, frame));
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

        // One wake can drain several frames, so later wakes may find the queue empty and go back
        // to waiting.
        while (_txQueue.TryDequeue(out var item))
        {
          try
          {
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
}
