using System.Reflection;
using AngleSharp.Dom;
using AnalizatorCAN;
using BrileTia.Pages.cananalyzer;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace BrileTia.Tests;

// The box stand-in is one per process: every test that opens it runs in this collection.
[CollectionDefinition("BrileTia box", DisableParallelization = true)]
public class BoxCollection { }

/// <summary>The /cananalyzer page on the in-process box stand-in (CAN1 bus 500k: 0C9, 3E9; CAN2 bus 250k: 18FEF100; ECU on 7E0/7E8).</summary>
[Collection("BrileTia box")]
public class CanAnalyzerTests : BunitContext
{
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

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

    static IElement Button(IRenderedComponent<CAN_Analyzer> cut, string text) =>
        cut.FindAll("button").First(b => b.TextContent.Trim() == text);

    static void Connect(IRenderedComponent<CAN_Analyzer> cut)
    {
        Button(cut, "Connect").Click();
        cut.Find(".modal-footer .btn.primary").Click();
        cut.WaitForAssertion(() => Assert.False(Button(cut, "Disconnect").HasAttribute("disabled")), Wait);
    }

    static IElement Slot(IRenderedComponent<CAN_Analyzer> cut, string alias) =>
        cut.FindAll(".can-view-slot").First(s => s.QuerySelector(".channel-title")!.TextContent == alias);

    static List<string[]> Rows(IElement scope) =>
        scope.QuerySelectorAll(".can-scroll-container .can-row")
            .Select(r => r.QuerySelectorAll(".can-cell").Select(c => c.TextContent.Trim()).ToArray()).ToList();

    static List<string[]> TxRows(IRenderedComponent<CAN_Analyzer> cut) =>
        cut.FindAll(".canTx-scroll-container .can-row")
            .Select(r => r.QuerySelectorAll(".can-cell").Select(c => c.TextContent.Trim()).ToArray()).ToList();

    static IElement Field(IRenderedComponent<CAN_Analyzer> cut, string label) =>
        cut.FindAll(".tx-editor-grid .field").First(f => f.QuerySelector("label")!.TextContent == label)
            .QuerySelector("input, select, textarea")!;

    // What the box stand-in was told (it has no command that reports it back).
    static object BoxField(string name)
    {
        var type = typeof(N.WinUsbPort).Assembly.GetType("N.BoxSimulator")!;
        return type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(type.GetField("Box")!.GetValue(null))!;
    }

    static uint BoxGpio() => (uint)BoxField("gpio");

    [Fact]
    public void ConnectConfiguresChannelsAndTheMonitorShowsReceivedFrames()
    {
        var cut = Page();
        Connect(cut);

        cut.WaitForAssertion(() =>
        {
            Assert.Equal(new[] { "0C9", "3E9" }, Rows(Slot(cut, "CAN Channel 1")).Select(r => r[0]));
            Assert.Equal("18FEF100", Rows(Slot(cut, "CAN Channel 2")).Single()[0]);
        }, Wait);
        var row = Rows(Slot(cut, "CAN Channel 1"))[1];
        Assert.Equal("8", row[1]);
        Assert.StartsWith("00 12 34 00", row[2][3..]);
    }

    [Fact]
    public void DisconnectClosesTheLinkAndFramesStop()
    {
        var cut = Page();
        Connect(cut);
        cut.WaitForAssertion(() => Assert.NotEmpty(Rows(Slot(cut, "CAN Channel 1"))), Wait);

        Button(cut, "Disconnect").Click();

        Assert.False(Button(cut, "Connect").HasAttribute("disabled"));
        Assert.All(cut.FindAll(".toolbar-btn").Where(b => b.TextContent.Trim() is "K15" or "K30"), b => Assert.True(b.HasAttribute("disabled")));
        var count = Slot(cut, "CAN Channel 1").QuerySelector(".channel-info")!.Children[1].TextContent;
        Thread.Sleep(300);
        cut.Render();
        Assert.Equal(count, Slot(cut, "CAN Channel 1").QuerySelector(".channel-info")!.Children[1].TextContent);
    }

    [Fact]
    public void ChannelSettingsApplyOnConnect()
    {
        var cut = Page();
        Button(cut, "Connect").Click();
        var boxes = cut.FindAll(".channel-box");
        boxes[0].QuerySelector("input[type=checkbox]")!.Change(false);
        boxes[1].QuerySelector("input.input")!.Change("Body CAN");
        boxes[1].QuerySelector("select")!.Change("250000");
        boxes[1].QuerySelectorAll("input[type=checkbox]")[2].Change(true);
        cut.Find(".modal-footer .btn.primary").Click();

        cut.WaitForAssertion(() => Assert.Equal("18FEF100", Rows(Slot(cut, "Body CAN")).Single()[0]), Wait);
        Assert.Single(cut.FindAll(".can-view-slot"));
        Assert.Contains("250 Kbps", Slot(cut, "Body CAN").TextContent);
        var can2 = ((Array)BoxField("ch")).GetValue(1)!;
        Assert.Equal(250000, (int)can2.GetType().GetField("Baud")!.GetValue(can2)!);
        Assert.True((bool)can2.GetType().GetField("Fd")!.GetValue(can2)!);
    }

    [Fact]
    public void AtLeastOneChannelStaysEnabled()
    {
        var cut = Page();
        Button(cut, "Connect").Click();

        cut.FindAll(".channel-box")[0].QuerySelector("input[type=checkbox]")!.Change(false);
        cut.FindAll(".channel-box")[1].QuerySelector("input[type=checkbox]")!.Change(false);

        Assert.True(cut.FindAll(".channel-box")[1].QuerySelector("input[type=checkbox]")!.IsChecked());
        Assert.False(cut.FindAll(".channel-box")[0].QuerySelector("input[type=checkbox]")!.IsChecked());
    }

    [Fact]
    public void AutoDetectFindsTheBusBaudRate()
    {
        var cut = Page();
        Button(cut, "Connect").Click();
        cut.FindAll(".channel-box")[0].QuerySelector("select")!.Change("125000");
        cut.FindAll(".channel-box")[0].QuerySelector(".btn-auto")!.Click();

        // The dialog closes while the speeds are tried and opens again with the one that carried traffic.
        Assert.Empty(cut.FindAll(".modal-content"));
        cut.WaitForAssertion(() => Assert.Equal("500000", cut.FindAll(".channel-box")[0].QuerySelector("select")!.GetAttribute("value")), TimeSpan.FromSeconds(20));
    }

    [Fact]
    public void PowerTogglesReachTheBox()
    {
        var cut = Page();
        Connect(cut);

        Button(cut, "K15").Click();
        cut.WaitForAssertion(() => Assert.Equal(2048u, BoxGpio()), Wait);
        Button(cut, "K30").Click();
        cut.WaitForAssertion(() => Assert.Equal(3072u, BoxGpio()), Wait);
        Assert.Contains("on", Button(cut, "K15").ClassList);
        Button(cut, "K15").Click();
        cut.WaitForAssertion(() => Assert.Equal(1024u, BoxGpio()), Wait);
        Assert.Contains("off", Button(cut, "K15").ClassList);
    }

    [Fact]
    public void RecordingFillsTheStreamAndSavesATrcCapture()
    {
        var cut = Page();
        Connect(cut);
        Button(cut, "Change View").Click();
        Button(cut, "Recording").Click();
        Assert.True(Button(cut, "Saved captures").HasAttribute("disabled"));

        cut.WaitForAssertion(() => Assert.True(Rows(Slot(cut, "CAN Channel 1")).Count >= 10), Wait);
        Button(cut, "Recording").Click();
        Assert.False(Button(cut, "Saved captures").HasAttribute("disabled"));
        var first = Rows(Slot(cut, "CAN Channel 1"))[0];
        Assert.Equal("Rx", first[2]);

        // The capture text the Save button hands to the save dialog (the dialog itself needs the Avalonia window).
        var page = cut.Instance;
        var channels = (Dictionary<int, ChannelContext>)typeof(CAN_Analyzer).GetField("channels", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(page)!;
        var frames = channels[1].StreamBuffer;
        var trc = (string)typeof(CAN_Analyzer).GetMethod("BuildLog", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(page, new object[] { frames })!;
        var lines = trc.Split('\r', StringSplitOptions.RemoveEmptyEntries);
        Assert.StartsWith($"@ TEXT @ 3 @ 64 @ 0 @ {frames.Count} @", lines[0]);
        Assert.Equal(frames.Count + 1, lines.Length);
        var cells = lines[1].Split('\t');
        Assert.Equal("00,000000", cells[0]);
        Assert.Equal(frames[0].Id.ToString("X3"), cells[3]);
        Assert.Equal("8", cells[4]);
    }

    [Fact]
    public void ClearEmptiesTheChannel()
    {
        var cut = Page();
        Connect(cut);
        cut.WaitForAssertion(() => Assert.NotEmpty(Rows(Slot(cut, "CAN Channel 1"))), Wait);
        Button(cut, "Disconnect").Click();

        Slot(cut, "CAN Channel 1").QuerySelector("button")!.Click();

        cut.WaitForAssertion(() => Assert.Empty(Rows(Slot(cut, "CAN Channel 1"))), Wait);
        Assert.Contains("0 frames", Slot(cut, "CAN Channel 1").TextContent);
        Assert.NotEmpty(Rows(Slot(cut, "CAN Channel 2")));
    }

    [Fact]
    public void TxAddEditAndDelete()
    {
        var cut = Page();
        Button(cut, "Add Frame").Click();
        Assert.Equal(2, TxRows(cut).Count);

        Field(cut, "ID").Input("7E0");
        Field(cut, "DLC").Input("4");
        Field(cut, "DATA").Change("02 10 0");
        Field(cut, "PERIOD (ms)").Input("250");
        Field(cut, "COMMENT").Change("session");
        var row = TxRows(cut)[1];
        Assert.Equal(new[] { "", "1", "7E0", "4", "02 10 00 00", "250 ms", "0", "session" }, row);

        Field(cut, "VALUE").Input("a5");
        Button(cut, "Fill").Click();
        Assert.Equal("A5 A5 A5 A5", TxRows(cut)[1][4]);

        Button(cut, "Delete Frame").Click();
        Assert.Single(TxRows(cut));
        Assert.Equal("000", TxRows(cut)[0][2]);
    }

    [Fact]
    public void TxSingleShotReachesTheBoxAndShowsAsTransmitted()
    {
        var cut = Page();
        Connect(cut);
        Button(cut, "Change View").Click();
        Button(cut, "Recording").Click();
        cut.FindAll(".canTx-scroll-container .can-row")[0].Click();
        Field(cut, "ID").Input("7E0");
        Field(cut, "DATA").Change("02 3E 00 00 00 00 00 00");

        Button(cut, "Single Shot").Click();

        // The ECU behind the box answers the tester-present request on 7E8.
        cut.WaitForAssertion(() =>
        {
            var rows = Rows(Slot(cut, "CAN Channel 1"));
            Assert.Contains(rows, r => r[1] == "7E0" && r[2] == "Tx" && r[4].StartsWith("02 3E 00"));
            Assert.Contains(rows, r => r[1] == "7E8" && r[2] == "Rx" && r[4].StartsWith("02 7E 00"));
        }, Wait);
        Assert.Equal("1", TxRows(cut)[0][6]);
    }

    [Fact]
    public void TxPeriodicFrameRunsAndStops()
    {
        var cut = Page();
        Connect(cut);
        cut.FindAll(".canTx-scroll-container .can-row input[type=checkbox]")[0].Change(true);

        cut.WaitForAssertion(() => Assert.True(int.Parse(TxRows(cut)[0][6]) >= 3), Wait);
        cut.WaitForAssertion(() => Assert.Contains(Rows(Slot(cut, "CAN Channel 1")), r => r[0] == "000"), Wait);

        cut.FindAll(".canTx-scroll-container .can-row input[type=checkbox]")[0].Change(false);
        var stopped = TxRows(cut)[0][6];
        Thread.Sleep(400);
        cut.Render();
        Assert.Equal(stopped, TxRows(cut)[0][6]);
    }

    [Fact]
    public void TxRunAllAndStopAll()
    {
        var cut = Page();
        Connect(cut);
        Button(cut, "Add Frame").Click();
        Field(cut, "ID").Input("123");

        Button(cut, "Run All").Click();
        cut.WaitForAssertion(() =>
        {
            Assert.All(TxRows(cut), r => Assert.True(int.Parse(r[6]) >= 2));
            Assert.Contains(Rows(Slot(cut, "CAN Channel 1")), r => r[0] == "123");
        }, Wait);

        Button(cut, "Stop All").Click();
        Thread.Sleep(150);
        cut.Render();
        var counts = TxRows(cut).Select(r => r[6]).ToList();
        Thread.Sleep(400);
        cut.Render();
        Assert.Equal(counts, TxRows(cut).Select(r => r[6]));
    }

    [Fact]
    public void TxResetCounts()
    {
        var cut = Page();
        Connect(cut);
        Button(cut, "Add Frame").Click();
        Button(cut, "Single Shot").Click();
        Button(cut, "Single Shot").Click();
        cut.FindAll(".canTx-scroll-container .can-row")[0].Click();
        Button(cut, "Single Shot").Click();
        Assert.Equal(new[] { "1", "2" }, TxRows(cut).Select(r => r[6]));

        Button(cut, "Reset Cnt.").Click();
        Assert.Equal(new[] { "0", "2" }, TxRows(cut).Select(r => r[6]));
        Button(cut, "Reset All Cnt.").Click();
        Assert.Equal(new[] { "0", "0" }, TxRows(cut).Select(r => r[6]));
    }
}
