/*
 * Code-behind for a two-channel CAN analyzer page that talks to a device over a serial transport.
 * OnInitialized wires transport bytes into the parser, builds the client, device and bus services,
 * and routes received and transmitted frames into the per-channel contexts, while a 200 ms timer
 * refreshes rates and re-renders. Connecting goes through the settings dialog: btnToggleConnection
 * copies Config into Draft, btnApplySettings copies Draft back, opens the port and InitInterface
 * configures the device. Auto-detect probes a list of baud rates for one channel, stores the first
 * rate that carries traffic and reopens the dialog. SaveCaptures writes channel 1's stream buffer
 * as a tab-separated text log.
 */
using AnalizatorCAN;
using Microsoft.AspNetCore.Components;
using WelriFen;
using System.Text;
using System.Timers;
using BrileTia.Services;

namespace BrileTia.Pages.cananalyzer;

public partial class CAN_Analyzer : ComponentBase, IDisposable {

    [Inject] private AppState AppState { get; set; }
    [Inject] private FileDialogService fileDialogService { get; set; }

    /// <summary>
    /// Created in OnInitialized and kept for the page's lifetime; the port is closed in Cleanup, on
    /// disconnect or at the end of a successful auto-detect.
    /// </summary>
    private ITransport transport;
    private FrameParser parser;
    private DeviceService service;
    private CanBusService canBusService;

    /// <summary>
    /// Only keys 1 and 2 exist, so a frame event for any other channel number throws from the
    /// indexer.
    /// </summary>
    private Dictionary<int, ChannelContext> channels = new();
    /// <summary>
    /// Elapsed is raised on a thread-pool thread, which is why UiTimerTick re-renders through
    /// InvokeAsync.
    /// </summary>
    private System.Timers.Timer _uiTimer;

    private bool showSettings;
    /// <summary>
    /// Set true only by InitInterface; cleared by disconnect or by a transport error.
    /// </summary>
    private bool isConnected = false;
    public ViewMode CurrentView { get; set; }
    private bool isRecording = false;

    /// <summary>
    /// Each GpioBit is a single bit (2048 is bit 11, 1024 is bit 10), so TogglePin can OR the bits
    /// of all pins that are on into one mask.
    /// </summary>
    private List<PinModel> pins = new() {
        new PinModel
        {
            Name = "K15",
            State = PowerPin.Off,
            GpioBit=2048
        },
        new PinModel
        {
            Name = "K30",
            State = PowerPin.Off,
            GpioBit=1024
        }
    };

    /// <summary>
    /// Data has 64 bytes, room for the longest CAN FD payload; SendFrame sends only the first Dlc
    /// bytes.
    /// </summary>
    private List<TxFrame> TxFrames = new() {
        new TxFrame
        {
            Channel = 1,
            Id=0x000,
            Dlc=8,
            PeriodMs=100,
            Data=new byte[64],
            Comment = ""
        }
    };

    [Inject] private NavigationManager Nav { get; set; }

    /// <summary>
    /// Replaced on each auto-detect start after the previous source is cancelled, so an earlier run
    /// stops at its next cancellation check.
    /// </summary>
    private CancellationTokenSource _autoDetectCts;

    protected override void OnInitialized() {
        // Removed again in Dispose.
        Nav.LocationChanged += OnLocationChanged;

        channels[1] = new ChannelContext { Config = { Alias = "CAN Channel 1" } };
        channels[2] = new ChannelContext { Config = { Alias = "CAN Channel 2" } };

        // The interval doubles as the rate window: UiTimerTick passes 200 / 1000 = 0.2 s to
        // UpdateFps.
        _uiTimer = new System.Timers.Timer(200);
        _uiTimer.Elapsed += UiTimerTick;
        _uiTimer.AutoReset = true;
        _uiTimer.Start();
        transport = new SerialTransport();
        parser = new FrameParser();
        transport.BytesReceived += parser.PushBytes;

        // Only the flag changes; the port is not closed here and the page shows the change on the
        // next timer tick.
        transport.Error += exception =>
        {
            isConnected = false;
        };

        var client = new DeviceClient(transport, parser);
        service = new DeviceService(client);
        canBusService = new CanBusService(service);
        canBusService.Start();

        // Frames sent through CanBusService are echoed into the channel's buffers marked as
        // transmitted, with Data copied into a new array.
        canBusService.CanTransmitted += (channel, frame) => {
            channels[channel].PushFrame(new CanFrame
            {
                RawId = frame.Id,
                Dlc = frame.Dlc,
                Data = frame.Data.ToArray(),
                Timestamp = frame.Timestamp,
                IsRx = false
            });
        };

        client.CanReceived += frame => 
        {
            // Bit 29 of the Id selects the channel: 0x123 gives 0 and channel 1, 0x20000123 gives
            // 1 and channel 2. RawId keeps the bit.
            byte channel = (byte)((frame.Id >> 29) & 0x01);
            channel = (byte)(channel + 1);

            channels[channel].PushFrame(new CanFrame
            {
                RawId = frame.Id,
                Dlc = frame.Dlc,
                Data = frame.Data.ToArray(),
                Timestamp=frame.Timestamp,
                IsRx = true
            });
        };
    }

    // Cleanup when navigating away
    private void OnLocationChanged(object? sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e) {
        // LocationChanged fires on every navigation; cleanup happens only when the new URL no
        // longer contains the page's route.
        if (!e.Location.Contains("cananalyzer")) {
            Cleanup();
        }
    }

    // Cleanup timers and connections
    private void Cleanup() {
        if (_uiTimer != null) { _uiTimer.Stop(); _uiTimer.Dispose(); }
        // Blocks on the close because Cleanup is called from the synchronous Dispose.
        if (transport.IsOpen) transport.CloseAsync().Wait();
    }

    // Update FPS counters every 200ms
    private void UiTimerTick(object? sender, ElapsedEventArgs e) {
        double dt = _uiTimer.Interval / 1000.0;
        foreach (var ch in channels.Values)
            ch.UpdateFps(dt);
        InvokeAsync(StateHasChanged);
    }

    // Also runs when the page goes without an in-app navigation, e.g. the browser tab is closed.
    public void Dispose() {
        // Unhooks navigation, stops the timer and port, then stops the bus service started in
        // OnInitialized.
        Nav.LocationChanged -= OnLocationChanged;
        Cleanup();
        canBusService.Stop();
    }

    // Open settings dialog to configure channels
    private async void btnToggleConnection() {
        // When connected this only disconnects. Otherwise Draft gets fresh copies of Config so
        // dialog edits leave Config untouched until Apply; after auto-detect this reopens the
        // dialog showing the detected rate.
        if (isConnected) {
            await transport.CloseAsync();
            isConnected = false;
            return;
        }
        channels[1].Draft = new CanChannelConfig { 
            Alias = channels[1].Config.Alias, 
            Baudrate = channels[1].Config.Baudrate, 
            CanListenOnly = channels[1].Config.CanListenOnly,
            CanFdMode=channels[1].Config.CanFdMode, 
            Enabled = channels[1].Config.Enabled };
        channels[2].Draft = new CanChannelConfig { 
            Alias = channels[2].Config.Alias,
            Baudrate = channels[2].Config.Baudrate, 
            CanListenOnly = channels[2].Config.CanListenOnly,
            CanFdMode=channels[2].Config.CanFdMode, 
            Enabled = channels[2].Config.Enabled };

        showSettings = true;
    }

    // Start/stop streaming and recording
    private void btnToggleRecording() {
        // Both channels always switch together between Record and Stopped.
        isRecording = !isRecording;

        foreach (var ch in channels.Values) {
            if (!isRecording) {
                ch.StreamMode = StreamMode.Stopped;
            } else {
                ch.StreamMode = StreamMode.Record;
            }
        }

    }
    private void btnChangeView() {
        // Any value other than Stream switches to Stream.
        CurrentView = CurrentView == ViewMode.Stream
            ? ViewMode.Monitor
            : ViewMode.Stream;
    }

    private void btnHideSettings() {
        showSettings = false;
        StateHasChanged();
    }

    // Apply draft settings and connect to device
    private async Task btnApplySettings() {
        // Copy from Draft once here - everything else uses Config as actual state
        channels[1].Config.Alias = channels[1].Draft.Alias;
        // Requires Draft to have been created by btnToggleConnection; Config keeps its own
        // instance and only its fields change.
        channels[1].Config.Baudrate = channels[1].Draft.Baudrate;
        channels[1].Config.CanListenOnly = channels[1].Draft.CanListenOnly;
        channels[1].Config.CanFdMode = channels[1].Draft.CanFdMode;
        channels[1].Config.Enabled = channels[1].Draft.Enabled;

        channels[2].Config.Alias = channels[2].Draft.Alias;
        channels[2].Config.Baudrate = channels[2].Draft.Baudrate;
        channels[2].Config.CanListenOnly = channels[2].Draft.CanListenOnly;
        channels[2].Config.CanFdMode = channels[2].Draft.CanFdMode;
        channels[2].Config.Enabled = channels[2].Draft.Enabled;

        showSettings = false;
        StateHasChanged();

        // New settings reach the device also when the port is still open, e.g. after an auto-detect
        // that found no speed. If no interface is found, the method returns without connecting.
        if (!transport.IsOpen) {
            // A null port name means no interface was found.
            var portName = await transport.SearchInterface();
            if (portName == null) return;
            await transport.OpenAsync(portName);
            // Opening can fail without throwing, so the port state is checked again.
            if (!transport.IsOpen) return;
        }
        await InitInterface();
    }

    // Send initial config commands to device after connection is established; the page shows
    // connected once the device has answered all of them.
    private async Task InitInterface() {
        try {
            // The config word is the baud rate with bit 31 set for FD: 500000 with FD gives
            // 0x8007A120, which becomes a negative int after the cast.
            await service.SetConfigCAN1((int)(channels[1].Config.Baudrate | (channels[1].Config.CanFdMode ? 0x80000000 : 0)));
            await Task.Delay(10);
            await service.SetConfigCAN2((int)(channels[2].Config.Baudrate | (channels[2].Config.CanFdMode ? 0x80000000 : 0)));
            await Task.Delay(10);
            await service.SetNoPollingMode();
            await Task.Delay(10);
            // Reached only when all three commands completed without throwing.
            isConnected = true;
        } catch (Exception) {
            // A command left unanswered or answered wrongly leaves the page disconnected.
        }
    }
    private void OnChannel1Toggle() {
        // Keeps at least one channel enabled: if both drafts are off after this change, channel 1
        // is switched back on.
        if (!channels[1].Draft.Enabled && !channels[2].Draft.Enabled)
            channels[1].Draft.Enabled = true;
    }

    private void OnChannel2Toggle() {
        // Same rule as OnChannel1Toggle, re-enabling channel 2.
        if (!channels[2].Draft.Enabled && !channels[1].Draft.Enabled)
            channels[2].Draft.Enabled = true;
    }
    private enum PowerPin { Off, On }
    private class PinModel {
        public string Name { get; set; }
        public PowerPin State { get; set; }
        public int GpioBit { get; set; }
    }

    /// <summary>
    /// The whole mask is rebuilt from every pin after flipping one: K15 on and K30 off gives 2048,
    /// both on gives 3072.
    /// </summary>
    private void TogglePin(PinModel pin) {
        pin.State = pin.State == PowerPin.On
            ? PowerPin.Off
            : PowerPin.On;
        uint gpioState = 0;

        foreach (var p in pins) {
            if (p.State == PowerPin.On)
                gpioState |= (uint)p.GpioBit;
        }

        service.SetGPIO(gpioState);
    }

    /// <summary>
    /// Maps a pin state to the button's CSS class name.
    /// </summary>
    private string GetButtonClass(PowerPin state) =>
        state switch {
            PowerPin.Off => "off",
            PowerPin.On => "on",
            _ => ""
        };

    
    /// <summary>
    /// Extended and FD are sent as flag bits ORed into the Id, and Data is cut to Dlc bytes, e.g.
    /// the first 8 of the 64.
    /// </summary>
    private Task SendFrame(TxFrame frame) {
        uint id = frame.Id;
        if (frame.IsExtended) id |= (uint)CANFlags.Extended;
        if (frame.IsFD) id |= (uint)CANFlags.CanFd;

        canBusService.Send(frame.Channel, new FrameCAN {
            Id = id,
            Dlc = frame.Dlc,
            Data = frame.Data.Take(frame.Dlc).ToArray(),
            Timestamp = DateTime.UtcNow
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs the probe on the thread pool; the finally block re-renders and reopens the dialog
    /// whether the worker succeeded, found nothing or was cancelled, and a cancellation exception
    /// still reaches the caller afterwards.
    /// </summary>
    private async Task AutoDetectSpeedChannel1() {
        showSettings = false;
        await InvokeAsync(StateHasChanged);
        try {
            _autoDetectCts?.Cancel();
            _autoDetectCts = new CancellationTokenSource();
            await Task.Run(() => AutoDetectWorker(1, _autoDetectCts.Token));
        } finally {
            await InvokeAsync(StateHasChanged);
            btnToggleConnection();
        }
    }

    /// <summary>
    /// Same flow as AutoDetectSpeedChannel1 for channel 2.
    /// </summary>
    private async Task AutoDetectSpeedChannel2() {
        showSettings = false;
        await InvokeAsync(StateHasChanged);
        try {
            _autoDetectCts?.Cancel();
            _autoDetectCts = new CancellationTokenSource();
            await Task.Run(() => AutoDetectWorker(2, _autoDetectCts.Token));
        } finally {
            await InvokeAsync(StateHasChanged);
            btnToggleConnection();
        }
    }

    /// <summary>
    /// Rates are tried in ascending order. Each try takes at least 10 + 10 + 100 + 500 = 620 ms, so
    /// all 13 rates need over 8 s. If no rate passes, the port stays open and Config is unchanged.
    /// </summary>
    private async Task AutoDetectWorker(int channel, CancellationToken ct) {
        int[] baudrates = new int[] {
            10000, 20000, 33333, 50000, 62500, 83333, 95238,
            100000, 125000, 250000, 500000, 800000, 1000000
        };

        if (!transport.IsOpen) {
            var portName = await transport.SearchInterface();
            if (portName == null) return;
            await transport.OpenAsync(portName);
        }

        
        foreach (int baud in baudrates) {
            ct.ThrowIfCancellationRequested();

            if (channel == 1)
                await service.SetConfigCAN1(baud);
            else
                await service.SetConfigCAN2(baud);

            await Task.Delay(10, ct);
            await service.ClearFifoCan();
            await Task.Delay(10, ct);
            service.SetNoPollingMode();
            await Task.Delay(100, ct);

            // Traffic is measured as the growth of FrameCount over a 500 ms window after the
            // configuration settles.
            int startCount = channel == 1 ? channels[1].FrameCount : channels[2].FrameCount;
            await Task.Delay(500, ct);
            int count = channel == 1
                ? channels[1].FrameCount - startCount
                : channels[2].FrameCount - startCount;

            // At least 5 new frames are required: 5 accepts the rate, 4 moves on to the next.
            if (count > 4) {
                if (channel == 1) {
                    await service.DeconfigCAN1();
                    channels[1].Config.Baudrate = baud;
                    channels[1].ClearMonitor();
                    // Buffers are emptied so frames received while probing are not kept.
                    channels[1].ClearStream();
                } else {
                    await service.DeconfigCAN2();
                    channels[2].Config.Baudrate = baud;
                    channels[2].ClearMonitor();
                    channels[2].ClearStream();
                }
                // Closing the port makes btnApplySettings reopen it and send the full
                // configuration through InitInterface.
                await transport.CloseAsync();
                return;
            }
        }
    }

    private async Task SaveCaptures() {
        var frames = channels[1].StreamBuffer;
        // An empty buffer saves nothing, which also keeps First and Last in BuildLog from
        // throwing.
        if (frames.Count == 0)
            return;

        string log = BuildLog(frames);
        byte[] data = Encoding.UTF8.GetBytes(log);

        await fileDialogService.SaveFileDialog(CreateFileName(), data);
    }

    private string CreateFileName() {
        var now = DateTime.Now;
        // Built from local time and always marked ch1, since only channel 1 is saved.
        return $"CAN_{now:yyyy-MM-dd}_{now:HHmmss}_ch1.trc";
    }


    /// <summary>
    /// A header line with the frame count and the span between first and last frame, then one
    /// tab-separated line per frame: relative time, a fixed 1, a type code of 4 for standard or 5
    /// for extended Ids, hex Id, Dlc, data bytes, a zero field and printable ASCII. Lines end with
    /// a carriage return only.
    /// </summary>
    private string BuildLog(List<CanFrame> frames) {
        var sb = new StringBuilder();
        var start = frames.First().Timestamp;
        var duration = (frames.Last().Timestamp - frames.First().Timestamp).TotalMilliseconds;

        sb.Append(
            $"@ TEXT @ 3 @ 64 @ 0 @ {frames.Count} @ {(int)duration} @ {FormatDuration(duration)} @" +
            $"\r"
        );

        foreach (CanFrame frame in frames) {
            var seconds = (frame.Timestamp - start).TotalSeconds;
            // Seconds since the first frame with six decimals and a comma separator: 1.5 s becomes
            // 01,500000.
            var time = $"{seconds:00.000000}".Replace('.', ',');
            var rawid = $"{(frame.IsExtended ? "00000005" : "00000004")}";
            var id = frame.Id.ToString(frame.IsExtended ? "X8" : "X3");
            // BitConverter gives 01-02-0A, which becomes 01 02 0A; padding to 23 characters fits 8
            // bytes, and longer data is not cut.
            var data = BitConverter.ToString(frame.Data).Replace("-", " ");
            data = data.PadRight(23);

            // Only the first Dlc bytes are shown, with bytes outside 32 to 126 replaced by spaces.
            var ascii =new string(frame.Data.Take(frame.Dlc)
                .Select(b => (b >= 32 && b <= 126) ? (char)b : ' ')
                .ToArray()).PadRight(8);


            sb.Append($"{time}\t1\t{rawid}\t{id}\t{frame.Dlc}\t{data}\t00000000\t{ascii}\t" + "\r");
        }

        return sb.ToString();
    }


    /// <summary>
    /// 65123.4 ms gives 00:01:05.123; the fff part drops digits past milliseconds.
    /// </summary>
    private string FormatDuration(double ms) {
        var ts = TimeSpan.FromMilliseconds(ms);
        return ts.ToString(@"hh\:mm\:ss\.fff");
    }





}
