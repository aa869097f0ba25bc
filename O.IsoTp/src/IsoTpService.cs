using O.IsoTp.Frame;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace O.IsoTp;

/// <summary>
/// One ISO-TP channel; it holds the state of a single segmented receive and a single segmented send
/// at a time.
/// </summary>
public class IsoTpService
{

    private const int MaxConsecutiveFrameIndex = 15;

    // The receive variables
    private int expectedLength;
    private List<byte> rxBuffer = [];
    private Queue<byte> txBuffer = new();
    private TaskCompletionSource<bool> txCompletionSource = new();
    private CancellationTokenSource linkedCancellationTokenSource = new();


    public IsoTpService(string name, uint rXAddress, uint tXAddress, IsoTpProtocol parent)
    {
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("Name can't be null or empty.", nameof(name));
        }

        Name = name;
        RXAddress = rXAddress;
        TXAddress = tXAddress;
        Parent = parent;
    }

    public string Name { get; private set; }
    public uint RXAddress { get; private set; }
    public uint TXAddress { get; private set; }

    private readonly IsoTpProtocol Parent;
    private Timer? timeout;
    private byte txConsecutiveIndex;

    /// <summary>
    /// A new send replaces the completion source, so starting a send before the previous one
    /// finishes orphans the earlier task.
    /// </summary>
    public Task SendAsync(byte[] data, CancellationToken cancellationToken)
    {
        // The first frame's length field has 12 bits, so a longer message cannot be announced.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(data.Length, FrameBase.MaximumDataLength, nameof(data));
        txCompletionSource = new TaskCompletionSource<bool>();

        // Up to seven bytes fit in one single frame, and the task completes at once without
        // waiting for flow control.
        if (data.Length <= FrameBase.MaxSingleFrameDataLength)
        {
            Parent.CanTransmit(TXAddress, new SingleFrame(data).CompleteFrame);
            return Task.CompletedTask; //No flow-control needed if sending single frame
        }

        // Prepare the txbuffer, so that it only sends step by step, depending on the controlled-flow status command
        txBuffer = new Queue<byte>(data);
        // Consecutive frames start at index 1, since the first frame takes the place of index 0.
        txConsecutiveIndex = 1;
        var length = txBuffer.Count;
        var sendingBytes = new Queue<byte>();
        // The first frame carries six payload bytes, because its two header bytes hold the 12-bit
        // total length.
        for (int i = 0; i < FrameBase.MaxFirstFrameDataLength; i++)
        {
            sendingBytes.Enqueue(txBuffer.Dequeue());
        }

        // From here, the receiver must answer with flow control within one second, or the task
        // faults with a timeout. Both are set before the first frame goes out, because its flow
        // control may arrive before CanTransmit returns.
        StartTimeout();

        linkedCancellationTokenSource.Dispose();
        linkedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Parent.CanTransmit(TXAddress, new FirstFrame([.. sendingBytes], length).CompleteFrame);

        return txCompletionSource.Task;
    }

    internal void Process(byte[] data)
    {


        switch (FrameBase.Parse(data))
        {
            case SingleFrame single:
                Parent.IsoTpMessageReceived(Name, single.Data);
                return;
            case FirstFrame first:
                SegmentedReceiveBegin(first);
                return;
            case ConsecutiveFrame consecutive:
                AddConsecutive(consecutive);
                return;
            case FlowControlFrame flow:
                ProcessFlowControl(flow);
                return;
        }
    }

    /// <summary>
    /// The final consecutive frame may carry padding, so only expectedLength bytes are delivered;
    /// frame indices are not checked.
    /// </summary>
    private void AddConsecutive(ConsecutiveFrame consecutive)
    {
        StartTimeout();
        rxBuffer.AddRange(consecutive.Data);
        if (rxBuffer.Count >= expectedLength)
        {
            StopTimeout();
            Parent.IsoTpMessageReceived(Name, [.. rxBuffer.Take(expectedLength)]);
        }
    }

    private void HandleContinueToSend(FlowControlFrame flow)
    {
        // The flow-control timeout does not run during the burst; a burst that leaves data behind
        // starts it again.
        StopTimeout();
        // A block size of zero means the receiver wants every remaining frame without further flow
        // control.
        if (flow.FrameBurstCount == 0)
        {
            SendAllConsecutive(flow.SeparationTime);
        }
        else
        {
            SendBurstConsecutive(flow.FrameBurstCount, flow.SeparationTime);
        }
    }

    private void HandleOverflow()
    {
        StopTimeout();
        _ = txCompletionSource.TrySetException(new System.IO.IOException("Sending failed due to overflow reported by target."));
    }

    private void HandleWait()
    {
        StartTimeout();
    }

    private void ProcessFlowControl(FlowControlFrame flow)
    {
        switch (flow.FCFlag)
        {
            case FCFlag.ContinueToSend:
                HandleContinueToSend(flow);
                break;
            case FCFlag.Wait:
                HandleWait();
                break;
            case FCFlag.Overflow:
                HandleOverflow();
                break;
        }
    }

    private void SegmentedReceiveBegin(FirstFrame first)
    {
        rxBuffer = new List<byte>(first.Data);
        expectedLength = first.PayloadLength;

        // Flow control with a block size of zero and a separation of one millisecond, so the
        // sender may send everything in one go.
        Parent.CanTransmit(TXAddress, new FlowControlFrame(FCFlag.ContinueToSend, 0, 1).CompleteFrame);
        StartTimeout();

    }

    private void SendAllConsecutive(double separationTime)
    {
        // MaxFrameBurstCount (0xFFF) is large enough to act as "no limit", because the loop stops
        // when the buffer is empty.
        SendBurstConsecutive(FrameBase.MaxFrameBurstCount, separationTime);
    }

    private void SendBurstConsecutive(int frameBurstCount, double separationTime)
    {
        var counter = 0u;
        while (txBuffer.Count > 0 && counter < frameBurstCount && !linkedCancellationTokenSource.Token.IsCancellationRequested)
        {
            // Each consecutive frame carries seven bytes, and the last one carries whatever is
            // left.
            var loadSize = txBuffer.Count >= FrameBase.MaxConsecutiveFrameDataLength ? FrameBase.MaxConsecutiveFrameDataLength : txBuffer.Count;
            var sendingBytes = new Queue<byte>();
            for (int i = 0; i < loadSize; i++)
            {
                sendingBytes.Enqueue(txBuffer.Dequeue());
            }
            Parent.CanTransmit(TXAddress, new ConsecutiveFrame([.. sendingBytes], txConsecutiveIndex).CompleteFrame);
            counter++;
            // Indices wrap from 15 back to 0, not to 1.
            if (txConsecutiveIndex == MaxConsecutiveFrameIndex)
            {
                txConsecutiveIndex = 0;
            }
            else
            {
                txConsecutiveIndex++;
            }

            // Sub-millisecond separation times are not waited for, because Thread.Sleep only takes
            // whole milliseconds.
            if (separationTime >= 1)
            {
                Thread.Sleep((int)separationTime);
            }
        }
        // A burst that leaves data behind keeps the task pending until the next ContinueToSend
        // arrives; a cancelled send does not complete as sent.
        if (linkedCancellationTokenSource.Token.IsCancellationRequested)
        {
            _ = txCompletionSource.TrySetCanceled(linkedCancellationTokenSource.Token);
        }
        else if (txBuffer.Count == 0)
        {
            _ = txCompletionSource.TrySetResult(true);
        }
        else
        {
            StartTimeout();
        }
    }

    private void StartTimeout()
    {
        timeout?.Dispose();
        // A one-shot one-second timer that is re-armed on each frame; it fires once and does not
        // repeat.
        timeout = new Timer(TimeoutTicked, null, 1000, Timeout.Infinite);
    }



    private void StopTimeout()
    {
        timeout?.Dispose();
    }

    /// <summary>
    /// Runs on a thread-pool thread; cancelling stops any burst loop that is still sending.
    /// </summary>
    private void TimeoutTicked(object? state)
    {
        linkedCancellationTokenSource.Cancel();
        _ = txCompletionSource.TrySetException(new TimeoutException());
    }
}
