/*
 * Connects named ISO-TP services to CAN traffic without accessing a bus itself. Received frames
 * enter through CanRX and go to the service whose RX address matches. Services hand frames back
 * through CanTransmit, which pads them to eight bytes and publishes them on CanTX. Reassembled
 * messages appear on MessageReceived, and each payload passed to Send is first announced on
 * MessageTransmitted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace O.IsoTp;

public class IsoTpProtocol : IDisposable
{
    public ConcurrentBag<IsoTpService> Services { get; set; } = [];
    /// <summary>
    /// Each subject replays its latest item, so a new subscriber immediately receives the last
    /// frame or message emitted.
    /// </summary>
    private readonly ReplaySubject<CanTransmittedMessage> canTx = new(1);
    private readonly ReplaySubject<IsoTpMessage> messageReceived = new(1);
    private readonly ReplaySubject<IsoTpMessage> messageTransmitted = new(1);

    private bool disposedValue;

    private const int TxPadding = 0x55;

    public IObservable<CanTransmittedMessage> CanTX => canTx.AsObservable();

    public IObservable<IsoTpMessage> MessageReceived => messageReceived.AsObservable();
    public IObservable<IsoTpMessage> MessageTransmitted => messageTransmitted.AsObservable();

    public void AddService(string name, uint rXAddress, uint tXAddress)
    {
        // A new service is rejected if any registered one already uses its name, its RX address or
        // its TX address.
        if (Services.Any(x => x.Name == name || x.RXAddress == rXAddress || x.TXAddress == tXAddress))
        {
            throw new ArgumentException($"Attempted to add duplicate service '{name}'");
        }

        Services.Add(new IsoTpService(name, rXAddress, tXAddress, this));
    }

    public bool CanRX(uint id, byte[] data)
    {
        // A frame whose identifier matches no service's RX address is ignored, and false is
        // returned.
        var service = Services.FirstOrDefault(x => x.RXAddress == id);

        if (service != null)
        {
            service.Process(data);
            return true;
        }
        return false;
    }

    public Task Send(string serviceName, byte[] data, CancellationToken cancellationToken)
    {
        messageTransmitted?.OnNext(new IsoTpMessage(serviceName, data));

        var task = Services.FirstOrDefault(x => x.Name == serviceName)?.SendAsync(data, cancellationToken);
        if (task is null)
        {
            throw new ArgumentException($"Service named '{serviceName}' is not defined.");
        }
        return task;
    }

    internal void CanTransmit(uint id, byte[] data)
    {
        canTx?.OnNext(new CanTransmittedMessage(id, PadData(data)));
    }

    internal void IsoTpMessageReceived(string isoTpServiceName, byte[] data)
    {
        messageReceived?.OnNext(new IsoTpMessage(isoTpServiceName, data));
    }

    private static byte[] PadData(byte[] data)
    {
        // Shorter frames get 0x55 bytes appended up to eight, so a three-byte flow control frame
        // gains five; frames of exactly eight bytes are returned as they are.
        if (data.Length != 8)
        {
            var padded = new List<byte>();
            padded.AddRange(data);
            padded.AddRange(Enumerable.Repeat((byte)TxPadding, 8 - data.Length));
            return padded.ToArray();
        }
        return data;
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                canTx?.Dispose();
                messageReceived?.Dispose();
                messageTransmitted?.Dispose();
            }

            disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
