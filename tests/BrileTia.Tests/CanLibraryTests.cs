/*
 * Checks the AnalizatorCAN stack against the same box: a TCP transport bridged to the box's USB
 * link by a loopback peer, the expansion-board manager and bootloader client over a serial
 * transport, and a TCP close-and-reopen race. It also checks O.IsoTp segmentation, with protocol
 * instances wired to each other or answered by hand. Expansion-board tests open their stack with
 * OpenExpansionBoard, close the transport in finally, and write back any EEPROM image they change,
 * since the box lasts for the whole process. The ISO-TP tests need no box: Link and Tester relay
 * frames synchronously and record them in send order.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using AnalizatorCAN;
using O.IsoTp;

namespace BrileTia.Tests;

/// <summary>The AnalizatorCAN transports and expansion-board manager on the box stand-in, and O.IsoTp segmentation.</summary>
[Collection("BrileTia box")]
public class CanLibraryTests
{
    [Fact]
    public async Task TcpTransportTalksToTheBoxThroughALoopbackPeer()
    {
        // The peer bridges one TCP connection to the box stand-in's USB link.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var link = new N.WinUsbPort();
        link.Open();
        var peer = Task.Run(async () =>
        {
            using var socket = await listener.AcceptTcpClientAsync();
            var stream = socket.GetStream();
            // Copies box-to-socket on its own task. A TimeoutException from a read with no data is
            // ignored, any other exception ends the copy, and the loop also stops once the link is
            // closed below.
            _ = Task.Run(() =>
            {
                var buf = new byte[4096];
                while (link.IsOpen)
                {
                    try { var n = link.Read(buf, 0, buf.Length); stream.Write(buf, 0, n); }
                    catch (TimeoutException) { }
                    catch { break; }
                }
            });
            var rx = new byte[4096];
            int len;
            // Copies socket-to-box until the client closes its end (ReadAsync returns 0), then
            // closes the link; this lets the peer task finish after tcp.CloseAsync.
            while ((len = await stream.ReadAsync(rx)) > 0)
                link.Write(rx, 0, len);
            link.Close();
        });

        var tcp = new TcpTransport();
        var disconnected = new TaskCompletionSource();
        tcp.Disconnected += () => disconnected.TrySetResult();
        var parser = new FrameParser();
        tcp.BytesReceived += parser.PushBytes;
        // Both handlers are attached before OpenAsync, so bytes from the transport pass through
        // the parser into DeviceClient from the first reply on.
        var device = new DeviceService(new DeviceClient(tcp, parser));

        await tcp.OpenAsync($"127.0.0.1:{port}");
        Assert.True(tcp.IsOpen);
        Assert.StartsWith("BrileTia", await device.GetVersion());
        Assert.Equal(8, (await device.GetSerialNumber()).Length);

        await tcp.CloseAsync();
        await peer.WaitAsync(TimeSpan.FromSeconds(5));
        // Disconnected must be raised after CloseAsync; otherwise the wait fails the test after
        // five seconds.
        await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(tcp.IsOpen);
        listener.Stop();
    }

    /// <summary>The expansion board stack over the box link, as the program would put it together.</summary>
    static async Task<(SerialTransport, DeviceService, ExpansionBoardManager, List<string>)> OpenExpansionBoard()
    {
        // Wires the parser before the port is opened and collects Error messages, so tests can
        // require none or exactly one; the caller must close the returned transport.
        var transport = new SerialTransport();
        var parser = new FrameParser();
        transport.BytesReceived += parser.PushBytes;
        var service = new DeviceService(new DeviceClient(transport, parser));
        var board = new ExpansionBoardClient(service);
        var manager = new ExpansionBoardManager(board, new ExpansionModeController(board), new ExpansionBootloaderClient(service), new ExpansionAppClient(service));
        var errors = new List<string>();
        manager.Error += errors.Add;
        await transport.OpenAsync(await transport.SearchInterface());
        return (transport, service, manager, errors);
    }

    [Fact]
    public async Task ExpansionBoardManagerReadsVersionsAndEeprom()
    {
        var (transport, _, manager, errors) = await OpenExpansionBoard();
        try
        {
            // Initialize runs before any version or EEPROM call here; the unpowered test skips it.
            await manager.Initialize();

            Assert.Equal("ExApp 2.3", await manager.GetAppVer());
            Assert.Equal("ExBoard Boot 1.0", await manager.GetBootVer());

            var eeprom = await manager.ReadEeprom();
            Assert.Equal(2048, eeprom.Length);
            Assert.Equal("EXB-0001", Encoding.ASCII.GetString(eeprom, 0, 8));

            var changed = (byte[])eeprom.Clone();
            // "test-eeprom" overwrites bytes 100 to 110 of a copy, and the read-back must equal
            // the whole changed image.
            Encoding.ASCII.GetBytes("test-eeprom").CopyTo(changed, 100);
            await manager.WriteEeprom(changed);
            Assert.Equal(changed, await manager.ReadEeprom());

            // Puts the original image back, since later tests on the same box read it.
            await manager.WriteEeprom(eeprom);
            Assert.Empty(errors);
        }
        finally
        {
            await transport.CloseAsync();
        }
    }

    [Fact]
    public async Task ExpansionBoardManagerReportsABoardThatIsNotPowered()
    {
        var (transport, service, manager, errors) = await OpenExpansionBoard();
        try
        {
            // CAN1 and UDS are set up but the relay (GPIO bit 24) stays off: the board never answers.
            await service.SetGPIO(0);
            await service.SetConfigCAN1(500_000);
            await service.UDS1Config(0x80F00043, 0x80F00044);

            Assert.Empty(await manager.ReadEeprom());
            // The manager does not throw: it returns an empty array and raises exactly one Error.
            Assert.Equal(new[] { "Device not in Bootloader mode" }, errors);
        }
        finally
        {
            await transport.CloseAsync();
        }
    }

    [Fact]
    public async Task ExpansionBoardManagerWritesTheTrailingPartialBlock()
    {
        var (transport, _, manager, errors) = await OpenExpansionBoard();
        try
        {
            await manager.Initialize();
            var progress = new List<OperationProgress>();
            manager.ProgressChanged += progress.Add;

            // 40 bytes of firmware: one whole 32-byte block and 8 bytes more.
            await manager.WriteFlash(Enumerable.Range(0, 40).Select(i => (byte)i).ToArray());
            Assert.Equal(new uint[] { 1, 2 }, progress.Select(p => p.Current));
            Assert.Equal(100, progress[^1].Percent);

            // An EEPROM image of 40 bytes: its last 8 bytes land too, and the bytes after it stay.
            var eeprom = await manager.ReadEeprom();
            // The ASCII string is exactly 40 bytes long, so it fills one block and 8 bytes more.
            var image = Encoding.ASCII.GetBytes("EXB-0001 partial image, last 8: ABCDEFGH");
            await manager.WriteEeprom(image);
            var after = await manager.ReadEeprom();
            Assert.Equal(image, after.Take(40));
            Assert.Equal(eeprom.Skip(40), after.Skip(40));

            await manager.WriteEeprom(eeprom);
            Assert.Empty(errors);
        }
        finally
        {
            await transport.CloseAsync();
        }
    }

    [Fact]
    public async Task ExpansionBootloaderClientReportsAFailedEepromRead()
    {
        var (transport, service, _, _) = await OpenExpansionBoard();
        try
        {
            // The board is not powered, so the box answers the read with a timeout status.
            await service.SetGPIO(0);
            await service.SetConfigCAN1(500_000);
            await service.UDS1Config(0x80F00043, 0x80F00044);

            // ThrowsAsync demands exactly Exception, not a subclass, and the message prefix
            // identifies the failure.
            var e = await Assert.ThrowsAsync<Exception>(() => new ExpansionBootloaderClient(service).ReadEepromPart(0));
            Assert.StartsWith("EEPROM read error", e.Message);
        }
        finally
        {
            await transport.CloseAsync();
        }
    }

    [Fact]
    public async Task TcpTransportKeepsANewConnectionWhenTheOldReadLoopEndsAfterIt()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var address = $"127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        var tcp = new TcpTransport();
        // The first connection's loop is still handing over a read when the transport is closed and opened again.
        using var inHandler = new SemaphoreSlim(0);
        using var release = new ManualResetEventSlim();
        // Blocks when the first byte is 1, holding the first connection's read loop inside
        // BytesReceived while the transport is closed and reopened.
        tcp.BytesReceived += data => { if (data[0] == 1) { inHandler.Release(); release.Wait(); } };
        var oldLoopEnded = new TaskCompletionSource();
        tcp.Disconnected += () => oldLoopEnded.TrySetResult();

        await tcp.OpenAsync(address);
        using var first = await listener.AcceptTcpClientAsync();
        first.GetStream().Write(new byte[] { 1 });
        Assert.True(await inHandler.WaitAsync(TimeSpan.FromSeconds(5)));
        await tcp.CloseAsync();
        await tcp.OpenAsync(address);
        using var second = await listener.AcceptTcpClientAsync();
        // Releasing the handler lets the old loop end and raise Disconnected only after the second
        // connection is open. The transport must then still be open and write to the second
        // socket.
        release.Set();
        await oldLoopEnded.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.True(tcp.IsOpen);
        await tcp.WriteAsync(new byte[] { 2 });
        var rx = new byte[1];
        Assert.Equal(1, await second.GetStream().ReadAsync(rx).AsTask().WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal(2, rx[0]);
        await tcp.CloseAsync();
        listener.Stop();
    }

    // Two ends of one ISO-TP link, wired frame for frame: the tester sends on 7E0, the ECU answers on 7E8.
    static (IsoTpProtocol tester, IsoTpProtocol ecu, List<(uint id, byte[] data)> bus, List<byte[]> received) Link()
    {
        // Each side receives on its first id and sends on its second: the tester sends on 7E0 and
        // listens on 7E8, and the ECU does the reverse.
        var tester = new IsoTpProtocol();
        var ecu = new IsoTpProtocol();
        tester.AddService("ecu", 0x7E8, 0x7E0);
        ecu.AddService("tester", 0x7E0, 0x7E8);
        var bus = new List<(uint, byte[])>();
        var received = new List<byte[]>();
        // Each frame is passed synchronously to the other side and appended to bus in send order,
        // so tests can check the exact frame sequence.
        tester.CanTX.Subscribe(m => { bus.Add((m.CanId, m.Data)); ecu.CanRX(m.CanId, m.Data); });
        ecu.CanTX.Subscribe(m => { bus.Add((m.CanId, m.Data)); tester.CanRX(m.CanId, m.Data); });
        ecu.MessageReceived.Subscribe(m => received.Add(m.Data));
        return (tester, ecu, bus, received);
    }

    [Fact]
    public async Task IsoTpSegmentsALongMessageWithFlowControlAndReassemblesIt()
    {
        var (tester, _, bus, received) = Link();
        var message = Enumerable.Range(1, 20).Select(i => (byte)i).ToArray();

        await tester.Send("ecu", message, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(2));

        // The first frame carries PCI 0x10 with length 20, then bytes 1 to 6. The ECU's flow
        // control 0x30 allows every frame (block size 0) with 1 ms separation, padded with 0x55.
        // Consecutive frames 1 and 2 carry 7 bytes each: 6 + 7 + 7 = 20.
        Assert.Equal(new byte[] { 0x10, 20, 1, 2, 3, 4, 5, 6 }, bus[0].data);
        Assert.Equal(0x7E0u, bus[0].id);
        Assert.Equal(new byte[] { 0x30, 0, 1, 0x55, 0x55, 0x55, 0x55, 0x55 }, bus[1].data);
        Assert.Equal(0x7E8u, bus[1].id);
        Assert.Equal(new byte[] { 0x21, 7, 8, 9, 10, 11, 12, 13 }, bus[2].data);
        Assert.Equal(new byte[] { 0x22, 14, 15, 16, 17, 18, 19, 20 }, bus[3].data);
        Assert.Equal(4, bus.Count);
        Assert.Equal(message, Assert.Single(received));
    }

    [Fact]
    public async Task IsoTpSendsAShortMessageAsOneSingleFrame()
    {
        var (tester, _, bus, received) = Link();

        await tester.Send("ecu", new byte[] { 0x22, 0xF1, 0x90 }, CancellationToken.None);

        var frame = Assert.Single(bus);
        // PCI 0x03 is a single frame holding 3 bytes; the rest of the frame is padded with 0x55.
        Assert.Equal(new byte[] { 0x03, 0x22, 0xF1, 0x90, 0x55, 0x55, 0x55, 0x55 }, frame.data);
        Assert.Equal(new byte[] { 0x22, 0xF1, 0x90 }, Assert.Single(received));
    }

    // A tester alone on the bus; the receiver's flow control is given by hand as soon as the first frame goes out.
    static (IsoTpProtocol tester, List<byte[]> bus) Tester(byte separationMs)
    {
        var tester = new IsoTpProtocol();
        tester.AddService("ecu", 0x7E8, 0x7E0);
        var bus = new List<byte[]>();
        tester.CanTX.Subscribe(m =>
        {
            bus.Add(m.Data);
            // A high nibble of 1 marks a first frame. The flow control is fed straight back:
            // continue, block size 0, and the given separation in ms.
            if (m.Data[0] >> 4 == 1) tester.CanRX(0x7E8, new byte[] { 0x30, 0, separationMs, 0, 0, 0, 0, 0 });
        });
        return (tester, bus);
    }

    [Fact]
    public async Task IsoTpSendsAWholeMessageThatTakesLongerThanTheFlowControlTimeout()
    {
        // 6 + 50 * 7 bytes: 50 consecutive frames 25 ms apart, well over one second.
        var (tester, bus) = Tester(25);
        var message = Enumerable.Range(0, 356).Select(i => (byte)i).ToArray();

        await tester.Send("ecu", message, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(51, bus.Count);
        // Rebuilds the payload from first-frame data after its two PCI bytes and each consecutive
        // frame after its one PCI byte; Take drops any padding.
        Assert.Equal(message, bus[0][2..].Concat(bus.Skip(1).SelectMany(f => f.Skip(1))).Take(356));
    }

    [Fact]
    public async Task IsoTpSendIsCancelledWhenItsTokenIsCancelledMidway()
    {
        // Ten consecutive frames 20 ms apart; the caller cancels after about three of them.
        var (tester, bus) = Tester(20);
        // The full send is 11 frames (a first frame plus ten). Cancelling at 60 ms stops it early,
        // and ThrowsAnyAsync also accepts subclasses of OperationCanceledException.
        using var cts = new CancellationTokenSource(60);

        var send = tester.Send("ecu", new byte[76], cts.Token);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => send.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.True(bus.Count < 11);
    }

    [Fact]
    public void IsoTpRefusesAMessageLongerThanTheFirstFrameCanAnnounce()
    {
        var (tester, _, bus, _) = Link();

        // 4096 exceeds 4095, the most a classic first frame's 12-bit length can state. Send throws
        // before returning a task, so nothing reaches the bus.
        Assert.Throws<ArgumentOutOfRangeException>(() => { _ = tester.Send("ecu", new byte[4096], CancellationToken.None); });
        Assert.Empty(bus);
    }
}
