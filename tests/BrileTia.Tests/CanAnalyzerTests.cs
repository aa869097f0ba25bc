/*
 * Drives the /cananalyzer page through bUnit against the box, one test per page feature:
 * connecting, channel setup, baud auto-detect, power toggles, recording and capture export,
 * clearing, and the transmit table. Each test builds its page with Page() and fires events through
 * On(), which looks the element up again when a timer-driven render has replaced its handler.
 * Results are read from the rendered markup (Rows, TxRows, Field) and, by reflection, from private
 * state of the page and of the object held in N.BoxSimulator's static Box field. Tests share that
 * one box, so settings a test changes stay for the next test unless they are put back.
 */
using System.Reflection;
using AngleSharp.Dom;
using AnalizatorCAN;
using BrileTia.Pages.cananalyzer;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Bunit.Rendering;
using Microsoft.Extensions.DependencyInjection;

namespace BrileTia.Tests;

// The box stand-in is one per process: every test that opens it runs in this collection.
[CollectionDefinition("BrileTia box", DisableParallelization = true)]
public class BoxCollection { }

/// <summary>The /cananalyzer page on the in-process box stand-in (CAN1 bus 500k: 0C9, 3E9; CAN2 bus 250k: 18FEF100; ECU on 7E0/7E8).</summary>
[Collection("BrileTia box")]
public class CanAnalyzerTests : BunitContext
{
    /// <summary>
    /// Upper bound for every WaitForAssertion: frames reach the page on its timers, so a check is
    /// retried until it passes or five seconds go by.
    /// </summary>
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Registers the app's services, then sets AppState.InterfaceAvailable from a blocking
    /// interface search before the first render. Loose JS interop makes the page's unconfigured
    /// JavaScript calls return default values instead of failing the render.
    /// </summary>
    IRenderedComponent<CAN_Analyzer> Page()
    {
        Services.AddBrileTia(App1.Configuration, null);
        JSInterop.Mode = JSRuntimeMode.Loose;
        // What login's CheckInterfaceAsync does after a successful login.
        Services.GetRequiredService<AppState>().InterfaceAvailable = new SerialTransport().SearchInterface().Result != null;
        return Render<CAN_Analyzer>();
    }

    // Leaving the page closes the link to the box (the page's own Cleanup).
    protected override void Dispose(bool disposing)
    {
        if (disposing) Services.GetService<NavigationManager>()?.NavigateTo("/");
        base.Dispose(disposing);
    }

    /// <summary>
    /// Matches on trimmed visible text, so a label must be given exactly; First throws if no button
    /// carries it.
    /// </summary>
    static IElement Button(IRenderedComponent<CAN_Analyzer> cut, string text) =>
        cut.FindAll("button").First(b => b.TextContent.Trim() == text);

    // The page re-renders from its timers, so an element is looked up afresh (again if a render replaced it) and the
    // event is awaited until the page has handled it.
    static async Task On(Func<IElement> find, Func<IElement, Task> fire)
    {
        // Attempts i = 0 to 19 swallow a stale-handler exception and look the element up again; on
        // the 21st attempt (i = 20) the filter no longer matches and the exception reaches the
        // test.
        for (int i = 0; ; i++)
        {
            try { await fire(find()); return; }
            catch (UnknownEventHandlerIdException) when (i < 20) { }
        }
    }

    static Task Click(Func<IElement> find) => On(find, e => e.ClickAsync(new MouseEventArgs()));
    static Task Click(IRenderedComponent<CAN_Analyzer> cut, string button) => Click(() => Button(cut, button));
    /// <summary>
    /// bUnit raises only the named event, so each field is driven with the event it is bound to: in
    /// the tests below ID, DLC, PERIOD and VALUE take input, and DATA and COMMENT take change.
    /// </summary>
    static Task Change(Func<IElement> find, object value) => On(find, e => e.ChangeAsync(new ChangeEventArgs { Value = value }));
    static Task Input(Func<IElement> find, object value) => On(find, e => e.InputAsync(new ChangeEventArgs { Value = value }));

    /// <summary>
    /// Opens the channel dialog with Connect, confirms it with the dialog's primary button, then
    /// requires Disconnect to be enabled, which the tests treat as the sign of a live connection.
    /// </summary>
    static async Task Connect(IRenderedComponent<CAN_Analyzer> cut)
    {
        await Click(cut, "Connect");
        await Click(() => cut.Find(".modal-footer .btn.primary"));
        Assert.False(Button(cut, "Disconnect").HasAttribute("disabled"));
    }

    /// <summary>
    /// channel is 1-based, so channel 1 is the first .channel-box; the first element inside it that
    /// matches selector is returned, so "input[type=checkbox]" picks that channel's enable box.
    /// </summary>
    static IElement ChannelBox(IRenderedComponent<CAN_Analyzer> cut, int channel, string selector) =>
        cut.FindAll(".channel-box")[channel - 1].QuerySelectorAll(selector)[0];

    /// <summary>
    /// Slots are found by their displayed title, so a renamed channel must be looked up by its new
    /// alias, as with "Body CAN" below.
    /// </summary>
    static IElement Slot(IRenderedComponent<CAN_Analyzer> cut, string alias) =>
        cut.FindAll(".can-view-slot").First(s => s.QuerySelector(".channel-title")!.TextContent == alias);

    /// <summary>
    /// In the monitor view, cell 0 is the ID, cell 1 the DLC and cell 2 the data. In the recording
    /// view, cell 1 is the ID, cell 2 the direction and cell 4 the data, as the tests below read
    /// them.
    /// </summary>
    static List<string[]> Rows(IElement scope) =>
        scope.QuerySelectorAll(".can-scroll-container .can-row")
            .Select(r => r.QuerySelectorAll(".can-cell").Select(c => c.TextContent.Trim()).ToArray()).ToList();

    /// <summary>
    /// Columns as the transmit tests read them: 2 is the ID, 3 the DLC, 4 the data, 5 the period, 6
    /// the send count and 7 the comment.
    /// </summary>
    static List<string[]> TxRows(IRenderedComponent<CAN_Analyzer> cut) =>
        cut.FindAll(".canTx-scroll-container .can-row")
            .Select(r => r.QuerySelectorAll(".can-cell").Select(c => c.TextContent.Trim()).ToArray()).ToList();

    static IElement Field(IRenderedComponent<CAN_Analyzer> cut, string label) =>
        cut.FindAll(".tx-editor-grid .field").First(f => f.QuerySelector("label")!.TextContent == label)
            .QuerySelector("input, select, textarea")!;

    // What the box stand-in was told (it has no command that reports it back).
    static object BoxField(string name)
    {
        // The type is looked up by name in the assembly that holds N.WinUsbPort. The object comes
        // from its static Box field, and the named private instance field is then read from that
        // object.
        var type = typeof(N.WinUsbPort).Assembly.GetType("N.BoxSimulator")!;
        return type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(type.GetField("Box")!.GetValue(null))!;
    }

    static uint BoxGpio() => (uint)BoxField("gpio");
    /// <summary>
    /// ch is read as an array indexed from 0, so channel 1 is element 0; the tests read its Baud
    /// and Fd fields by reflection.
    /// </summary>
    static object BoxChannel(int channel) => ((Array)BoxField("ch")).GetValue(channel - 1)!;

    [Fact]
    public async Task ConnectConfiguresChannelsAndTheMonitorShowsReceivedFrames()
    {
        var cut = Page();
        await Connect(cut);

        // CAN1 listens at 500k like its bus; CAN2 is also set to 500k, its bus runs at 250k: nothing comes in.
        cut.WaitForAssertion(() => Assert.Equal(new[] { "0C9", "3E9" }, Rows(Slot(cut, "CAN Channel 1")).Select(r => r[0])), Wait);
        // The second row is 3E9, in the order the assertion above fixes. A leading space is added
        // so the byte pattern also matches when 00 is the first data byte.
        var row = Rows(Slot(cut, "CAN Channel 1"))[1];
        Assert.Equal("8", row[1]);
        Assert.Contains(" 00 12 34 00 00 ", " " + row[2]);
        Assert.Empty(Rows(Slot(cut, "CAN Channel 2")));
        // The empty CAN2 view comes from the speed mismatch, not from an unconfigured channel: the
        // box does hold 500000 for CAN2.
        Assert.Equal(500000, (int)BoxChannel(2).GetType().GetField("Baud")!.GetValue(BoxChannel(2))!);
    }

    /// <summary>
    /// A renamed field makes GetField return null, and the test then fails with a
    /// NullReferenceException.
    /// </summary>
    static object PageField(CAN_Analyzer page, string name) =>
        typeof(CAN_Analyzer).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(page)!;

    [Fact]
    public async Task ConnectShowsConnectedOnceTheBoxIsConfigured()
    {
        var cut = Page();
        bool? pushedWhenShownConnected = null;
        // Runs after every render. Only the first render that shows Disconnect enabled is sampled,
        // and the box's push flag is read at that moment; if the page never shows connected, the
        // value stays null and Assert.True fails.
        cut.OnMarkupUpdated += (_, _) =>
        {
            if (pushedWhenShownConnected == null && !Button(cut, "Disconnect").HasAttribute("disabled"))
                pushedWhenShownConnected = (bool)BoxField("push");
        };

        await Connect(cut);

        // The last setting (the box pushes received frames) was taken before the page first showed connected.
        Assert.True(pushedWhenShownConnected);
    }

    [Fact]
    public async Task ConnectConfiguresTheBoxOnALinkLeftOpen()
    {
        var cut = Page();
        // What an auto-detect that finds no speed leaves: the link open, the page not connected.
        await ((ITransport)PageField(cut.Instance, "transport")).OpenAsync("BrileTia");

        await Connect(cut);
        cut.WaitForAssertion(() => Assert.NotEmpty(Rows(Slot(cut, "CAN Channel 1"))), Wait);
    }

    [Fact]
    public async Task ClosingThePageWithoutNavigationReleasesTheLink()
    {
        var cut = Page();
        await Connect(cut);
        var page = cut.Instance;

        // Disposes the components without any navigation, so the release checked below must come
        // from the component's own disposal.
        await DisposeComponentsAsync(); // e.g. the browser tab is closed

        Assert.False(((ITransport)PageField(page, "transport")).IsOpen);
        Assert.False(((System.Timers.Timer)PageField(page, "_uiTimer")).Enabled);
    }

    [Fact]
    public async Task DisconnectClosesTheLinkAndFramesStop()
    {
        var cut = Page();
        await Connect(cut);
        cut.WaitForAssertion(() => Assert.NotEmpty(Rows(Slot(cut, "CAN Channel 1"))), Wait);

        await Click(cut, "Disconnect");

        Assert.False(Button(cut, "Connect").HasAttribute("disabled"));
        Assert.True(Button(cut, "K15").HasAttribute("disabled"));
        // Children[1] of the channel info bar holds the frame counter text.
        string Count() => Slot(cut, "CAN Channel 1").QuerySelector(".channel-info")!.Children[1].TextContent;
        Thread.Sleep(100); // a record already in the reader when the link closed
        cut.Render();
        var count = Count();
        // If frames still arrived after Disconnect, the count would differ after these further 300
        // ms and a fresh render.
        Thread.Sleep(300);
        cut.Render();
        Assert.Equal(count, Count());
    }

    [Fact]
    public async Task ChannelSettingsApplyOnConnect()
    {
        var cut = Page();
        await Click(cut, "Connect");
        // Disables channel 1, so only one view slot should remain. Channel 2 is renamed, set to
        // its bus's 250 kbps, and its third checkbox (index 2) is ticked, which the box then
        // reports as its Fd flag.
        await Change(() => ChannelBox(cut, 1, "input[type=checkbox]"), false);
        await Change(() => ChannelBox(cut, 2, "input.input"), "Body CAN");
        await Change(() => ChannelBox(cut, 2, "select"), "250000");
        await Change(() => cut.FindAll(".channel-box")[1].QuerySelectorAll("input[type=checkbox]")[2], true);
        await Click(() => cut.Find(".modal-footer .btn.primary"));

        // Single() fails if the renamed channel shows no frame or any frame besides 18FEF100.
        cut.WaitForAssertion(() => Assert.Equal("18FEF100", Rows(Slot(cut, "Body CAN")).Single()[0]), Wait);
        Assert.Single(cut.FindAll(".can-view-slot"));
        Assert.Contains("250 Kbps", Slot(cut, "Body CAN").TextContent);
        var can2 = BoxChannel(2);
        Assert.Equal(250000, (int)can2.GetType().GetField("Baud")!.GetValue(can2)!);
        Assert.True((bool)can2.GetType().GetField("Fd")!.GetValue(can2)!);
    }

    [Fact]
    public async Task AtLeastOneChannelStaysEnabled()
    {
        var cut = Page();
        await Click(cut, "Connect");

        await Change(() => ChannelBox(cut, 1, "input[type=checkbox]"), false);
        await Change(() => ChannelBox(cut, 2, "input[type=checkbox]"), false);

        // Unchecking channel 2 after channel 1 is refused, so one enable box stays ticked.
        Assert.False(ChannelBox(cut, 1, "input[type=checkbox]").IsChecked());
        Assert.True(ChannelBox(cut, 2, "input[type=checkbox]").IsChecked());
    }

    [Fact]
    public async Task AutoDetectFindsTheBusBaudRate()
    {
        var cut = Page();
        await Click(cut, "Connect");
        // 125000 is chosen first, so a 500000 read afterwards must come from detection and not
        // from the default.
        await Change(() => ChannelBox(cut, 1, "select"), "125000");

        // The dialog closes while the speeds are tried and opens again with the one that carried traffic.
        await Click(() => ChannelBox(cut, 1, ".btn-auto"));

        Assert.Equal("500000", ChannelBox(cut, 1, "select").GetAttribute("value"));
        Assert.False(Button(cut, "Connect").HasAttribute("disabled"));
    }

    [Fact]
    public async Task PowerTogglesReachTheBox()
    {
        var cut = Page();
        await Connect(cut);

        await Click(cut, "K15");
        // K15 alone sets 2048 (bit 11), and K30 adds 1024 (bit 10) to give 3072. Turning K15 off
        // leaves 1024, so each button toggles its own bit only.
        cut.WaitForAssertion(() => Assert.Equal(2048u, BoxGpio()), Wait);
        await Click(cut, "K30");
        cut.WaitForAssertion(() => Assert.Equal(3072u, BoxGpio()), Wait);
        Assert.Contains("on", Button(cut, "K15").ClassList);
        await Click(cut, "K15");
        cut.WaitForAssertion(() => Assert.Equal(1024u, BoxGpio()), Wait);
        Assert.Contains("off", Button(cut, "K15").ClassList);
    }

    [Fact]
    public async Task RecordingFillsTheStreamAndSavesATrcCapture()
    {
        var cut = Page();
        await Connect(cut);
        await Click(cut, "Change View");
        await Click(cut, "Recording");
        Assert.True(Button(cut, "Saved captures").HasAttribute("disabled"));

        // Waits for at least ten recorded rows, so the capture built below has enough frames to
        // check.
        cut.WaitForAssertion(() => Assert.True(Rows(Slot(cut, "CAN Channel 1")).Count >= 10), Wait);
        await Click(cut, "Recording");
        Assert.False(Button(cut, "Saved captures").HasAttribute("disabled"));
        Assert.Equal("Rx", Rows(Slot(cut, "CAN Channel 1"))[0][2]);

        // The capture text the Save button hands to the save dialog (the dialog itself needs the Avalonia window).
        var page = cut.Instance;
        // channels is the page's private per-channel state. StreamBuffer holds channel 1's
        // recorded frames, and BuildLog is invoked on them directly.
        var channels = (Dictionary<int, ChannelContext>)typeof(CAN_Analyzer).GetField("channels", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(page)!;
        var frames = channels[1].StreamBuffer;
        var trc = (string)typeof(CAN_Analyzer).GetMethod("BuildLog", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(page, new object[] { frames })!;
        // Splits the capture on carriage returns and drops empty pieces, giving one header line
        // plus one line per frame, hence frames.Count + 1 lines.
        var lines = trc.Split('\r', StringSplitOptions.RemoveEmptyEntries);
        Assert.StartsWith($"@ TEXT @ 3 @ 64 @ 0 @ {frames.Count} @", lines[0]);
        Assert.Equal(frames.Count + 1, lines.Length);
        // Frame lines are tab-separated: cell 3 is the ID as three hex digits and cell 4 is the
        // DLC.
        var cells = lines[1].Split('\t');
        Assert.Equal("00,000000", cells[0]);
        Assert.Equal(frames[0].Id.ToString("X3"), cells[3]);
        Assert.Equal("8", cells[4]);
    }

    [Fact]
    public async Task ClearEmptiesTheChannel()
    {
        var cut = Page();
        await Connect(cut);
        cut.WaitForAssertion(() => Assert.NotEmpty(Rows(Slot(cut, "CAN Channel 1"))), Wait);
        await Click(cut, "Disconnect");
        Thread.Sleep(500); // a record already in the reader when the link closed

        // The first button in the slot is its clear button.
        await Click(() => Slot(cut, "CAN Channel 1").QuerySelector("button")!);

        cut.WaitForAssertion(() => Assert.Empty(Rows(Slot(cut, "CAN Channel 1"))), Wait);
        Assert.Contains("0 frames", Slot(cut, "CAN Channel 1").TextContent);
    }

    [Fact]
    public async Task TxAddEditAndDelete()
    {
        var cut = Page();
        await Click(cut, "Add Frame");
        // The table starts with one row, so Add Frame gives two, and the editor then edits the new
        // row.
        Assert.Equal(2, TxRows(cut).Count);

        await Input(() => Field(cut, "ID"), "7E0");
        await Input(() => Field(cut, "DLC"), "4");
        // With DLC 4, DATA "02 10 0" becomes "02 10 00 00": "0" is widened to "00" and the missing
        // byte is filled with 00. Later, Fill upper-cases VALUE "a5" and writes it into all four
        // bytes.
        await Change(() => Field(cut, "DATA"), "02 10 0");
        await Input(() => Field(cut, "PERIOD (ms)"), "250");
        await Change(() => Field(cut, "COMMENT"), "session");
        Assert.Equal(new[] { "", "1", "7E0", "4", "02 10 00 00", "250 ms", "0", "session" }, TxRows(cut)[1]);

        await Input(() => Field(cut, "VALUE"), "a5");
        await Click(cut, "Fill");
        Assert.Equal("A5 A5 A5 A5", TxRows(cut)[1][4]);

        await Click(cut, "Delete Frame");
        // Deleting the selected added row leaves only the original row, whose ID is 000.
        Assert.Equal("000", Assert.Single(TxRows(cut))[2]);
    }

    [Fact]
    public async Task TxSingleShotReachesTheBoxAndShowsAsTransmitted()
    {
        var cut = Page();
        await Connect(cut);
        await Click(cut, "Change View");
        await Click(cut, "Recording");
        // Selects the first transmit row so the editor and Single Shot act on it.
        await Click(() => cut.FindAll(".canTx-scroll-container .can-row")[0]);
        await Input(() => Field(cut, "ID"), "7E0");
        await Change(() => Field(cut, "DATA"), "02 3E 00 00 00 00 00 00");

        await Click(cut, "Single Shot");

        // The ECU behind the box answers the tester-present request on 7E8.
        cut.WaitForAssertion(() =>
        {
            var rows = Rows(Slot(cut, "CAN Channel 1"));
            // In the recording view, the page lists its own frame as Tx beside the ECU's Rx reply.
            Assert.Contains(rows, r => r[1] == "7E0" && r[2] == "Tx" && r[4].StartsWith("02 3E 00"));
            Assert.Contains(rows, r => r[1] == "7E8" && r[2] == "Rx" && r[4].StartsWith("02 7E 00"));
        }, Wait);
        Assert.Equal("1", TxRows(cut)[0][6]);
    }

    [Fact]
    public async Task TxPeriodicFrameRunsAndStops()
    {
        var cut = Page();
        await Connect(cut);
        // Ticking the first row's checkbox starts periodic sending of its 000 frame, which then
        // shows on channel 1 in the monitor view.
        await Change(() => cut.FindAll(".canTx-scroll-container .can-row input[type=checkbox]")[0], true);

        cut.WaitForAssertion(() => Assert.True(int.Parse(TxRows(cut)[0][6]) >= 3), Wait);
        cut.WaitForAssertion(() => Assert.Contains(Rows(Slot(cut, "CAN Channel 1")), r => r[0] == "000"), Wait);

        await Change(() => cut.FindAll(".canTx-scroll-container .can-row input[type=checkbox]")[0], false);
        var stopped = TxRows(cut)[0][6];
        Thread.Sleep(400);
        cut.Render();
        Assert.Equal(stopped, TxRows(cut)[0][6]);
    }

    [Fact]
    public async Task TxRunAllAndStopAll()
    {
        var cut = Page();
        await Connect(cut);
        await Click(cut, "Add Frame");
        await Input(() => Field(cut, "ID"), "123");

        await Click(cut, "Run All");
        cut.WaitForAssertion(() =>
        {
            Assert.All(TxRows(cut), r => Assert.True(int.Parse(r[6]) >= 2));
            Assert.Contains(Rows(Slot(cut, "CAN Channel 1")), r => r[0] == "123");
        }, Wait);

        await Click(cut, "Stop All");
        // Gives sends already under way time to land before the counts are sampled.
        Thread.Sleep(150);
        cut.Render();
        var counts = TxRows(cut).Select(r => r[6]).ToList();
        Thread.Sleep(400);
        cut.Render();
        Assert.Equal(counts, TxRows(cut).Select(r => r[6]));
    }

    [Fact]
    public async Task TxResetCounts()
    {
        var cut = Page();
        await Connect(cut);
        await Click(cut, "Add Frame");
        // Add Frame selects the new row, so two shots go to row 1. Clicking row 0 moves the
        // selection for the third shot, giving counts 1 and 2.
        await Click(cut, "Single Shot");
        await Click(cut, "Single Shot");
        await Click(() => cut.FindAll(".canTx-scroll-container .can-row")[0]);
        await Click(cut, "Single Shot");
        Assert.Equal(new[] { "1", "2" }, TxRows(cut).Select(r => r[6]));

        await Click(cut, "Reset Cnt.");
        // Reset Cnt. clears only the selected row (row 0); Reset All Cnt. then clears every row.
        Assert.Equal(new[] { "0", "2" }, TxRows(cut).Select(r => r[6]));
        await Click(cut, "Reset All Cnt.");
        Assert.Equal(new[] { "0", "0" }, TxRows(cut).Select(r => r[6]));
    }
}
