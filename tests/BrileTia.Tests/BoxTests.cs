/*
 * Each test gets a fresh bUnit context. Its constructor registers the program's services, points
 * the update and VIN URLs at ServerStandIn and logs in, and its Dispose closes the N.C port so the
 * next test finds the box free. Some state is static and shared across tests: one headless
 * Avalonia session with its main window, plus N.C's handlers, logs, parameters and port, which
 * tests reset before they rely on them. Page tests render Index and wait for its menu, pick a
 * vehicle, and drive buttons through Click and Run, which retry until the markup matches. Library
 * tests call N.C and UDS directly on the opened port.
 */
using System.Reflection;
using System.Text;
using API;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using BrileTia.Pages.serialNew2;
using Index = BrileTia.Pages.serialNew2.Index;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace BrileTia.Tests;

/// <summary>/serial2, N.C, API.UDS on the in-process box stand-in and the server stand-in, logged in as a licensed user.</summary>
[Collection("BrileTia box")]   // defined in CanAnalyzerTests.cs: one box per process
public class BoxTests : BunitContext
{
    /// <summary>
    /// Lazy makes the headless session start on first use and only once per process; every later
    /// Dispatch runs on that same UI thread.
    /// </summary>
    static readonly Lazy<HeadlessUnitTestSession> avalonia = new(() => HeadlessUnitTestSession.StartNew(typeof(App1), AvaloniaTestIsolationLevel.PerAssembly));   // one application, so the main window outlives its Dispatch
    // the program's main window (owner of its dialogs), on a headless Avalonia platform
    static readonly Lazy<windowBrowser> mainWindow = new(() => avalonia.Value.Dispatch(() => { var w = new windowBrowser(); w.Show(); return w; }, default).Result);

    /// <summary>
    /// The logged-in session; one test overwrites its sessionID to make server calls fail.
    /// </summary>
    readonly ApiService api;
    /// <summary>
    /// Registered as the FileDialogService singleton, so the page's save call lands here and the
    /// test can read back the name and bytes.
    /// </summary>
    readonly SavedFile saved = new();

    /// <summary>
    /// Registration must come before the first Render, because bUnit locks the service collection
    /// once a component is resolved.
    /// </summary>
    public BoxTests()
    {
        Services.AddBrileTia(ServerStandIn.Configuration, mainWindow.Value);   // App1's start sets the hosts from its settings: point them at the stand-in after it
        Services.AddSingleton<BrileTia.Services.FileDialogService>(saved);
        N.BrileTiaBox.UpdateServerUrl = ServerStandIn.Url + "/";
        N.C.VinServiceUrl = ServerStandIn.Url + "/";
        JSInterop.Mode = JSRuntimeMode.Loose;
        api = ServerLogin.LogIn(Services, "jan", "jan123");
    }

    protected override void Dispose(bool disposing)
    {
        // N.C keeps the port in static state, so a port left open here would still hold the box
        // when the next test opens it.
        N.C.ClosePort();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Waits up to 90 s because opening /serial2 may first run a whole firmware update; the menu
    /// container showing with no loading overlay marks the page as ready.
    /// </summary>
    IRenderedComponent<Index> OpenSerial2()
    {
        var cut = Render<Index>();
        cut.WaitForAssertion(() =>
        {
            Assert.Contains("interfaceMenuContainer", cut.Markup);
            Assert.DoesNotContain("class=\"load\"", cut.Markup);
        }, TimeSpan.FromSeconds(90));
        return cut;
    }

    /// <summary>
    /// Picks the brand, then the model, then the engine; each Click waits for the next list to
    /// render, so the order matters.
    /// </summary>
    static void PickGolf(IRenderedComponent<Index> cut)
    {
        Click(cut, ".item", "VAG");
        Click(cut, ".item", "Golf VII");
        Click(cut, ".item", "2.0 TDI");
    }

    /// <summary>Presses a library action's button and waits for its log line.</summary>
    static void Run(IRenderedComponent<Index> cut, string button, string logLine)
    {
        Click(cut, "button", button);
        cut.WaitForAssertion(() => Assert.Contains(logLine, cut.Find(".log").TextContent), TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// First throws while no enabled element whose trimmed text starts with the text exists yet,
    /// and WaitForAssertion retries on that throw, so the click happens as soon as a match appears
    /// or fails after 10 s.
    /// </summary>
    static void Click(IRenderedComponent<Index> cut, string selector, string text) =>
        cut.WaitForAssertion(() => cut.FindAll(selector).First(e => e.TextContent.Trim().StartsWith(text) && !e.HasAttribute("disabled")).Click(), TimeSpan.FromSeconds(10));

    [Fact]
    public void Serial2OpensTheBoxUpdatesAnOlderFirmwareAndLeavesACurrentOne()
    {
        // the box runs an older image, written through its boot loader
        N.C.OpenPort("BrileTia", false);
        // The three commands are sent in this order, with the version name NUL-padded to 32 bytes,
        // which leaves the box reporting the older image.
        N.C.SendAndReciveCommand(0xE1, Array.Empty<byte>());
        N.C.SendAndReciveCommand(0xE4, Encoding.ASCII.GetBytes("BTB_1_0_0".PadRight(32, '\0')));
        N.C.SendAndReciveCommand(0xE0, Array.Empty<byte>());
        N.C.ClosePort();
        // Cleared so the log assertions below only see what the page itself logged.
        N.C.TempLogs.Clear();

        var cut = OpenSerial2();

        // The header shows the newer image, so the page replaced BTB_1_0_0 while it opened.
        Assert.Contains("Serial number: 4254010000004D2A, firmware: BTB_2_4_0", cut.Find(".headerSection").TextContent);
        Assert.Contains(N.C.TempLogs, l => l.Contains("Successful software update"));
        // Disposing the page must release the port, so Status reports no connection.
        DisposeComponentsAsync().Wait();
        Assert.False(N.C.Status().ConnectionStatus);

        N.C.TempLogs.Clear();
        OpenSerial2();
        // The second open finds the current image and must not write it again.
        Assert.Contains(N.C.TempLogs, l => l.Contains("Device does not require an update"));
        Assert.DoesNotContain(N.C.TempLogs, l => l.Contains("Write firmware"));
    }

    [Fact]
    public void Serial2ClearsTheOverlayWhenTheFirmwareUpdateFails()
    {
        N.C.OpenPort("BrileTia", false);
        // Reply bytes from offset 8 onward are read as ASCII to keep the running image name, so
        // the finally block can put it back.
        var running = Encoding.ASCII.GetString(N.C.SendAndReciveCommand(0x00, Array.Empty<byte>()).Skip(8).ToArray());
        SetBoxFirmware("BTB_1_0_0");
        // The box refuses images from here on, so the update the page starts has to fail.
        N.BoxSimulator.Box.RejectImages = true;
        try
        {
            var cut = Render<Index>();

            cut.WaitForAssertion(() => Assert.Contains(N.C.TempLogs, l => l.Contains("Unsuccessful software update")), TimeSpan.FromSeconds(90));
            cut.WaitForAssertion(() =>
            {
                // After the failure the page shows the not-connected state and takes the overlay
                // down instead of leaving it up.
                Assert.Contains("BrileTia interface not connected", cut.Markup);
                Assert.DoesNotContain("class=\"load\"", cut.Markup);
            }, TimeSpan.FromSeconds(10));
        }
        finally
        {
            N.BoxSimulator.Box.RejectImages = false;
            // SetBoxFirmware needs an open port and closes it again, so the port is reopened here
            // even though the page may have closed it.
            N.C.OpenPort("BrileTia", false);
            SetBoxFirmware(running);
        }
    }

    /// <summary>Writes an image named version through the box's boot loader, on an open port, and closes it.</summary>
    static void SetBoxFirmware(string version)
    {
        // The same three-step sequence the first test uses, factored out so a finally block can
        // run it.
        N.C.SendAndReciveCommand(0xE1, Array.Empty<byte>());
        N.C.SendAndReciveCommand(0xE4, Encoding.ASCII.GetBytes(version.PadRight(32, '\0')));
        N.C.SendAndReciveCommand(0xE0, Array.Empty<byte>());
        N.C.ClosePort();
        N.C.TempLogs.Clear();
    }

    [Fact]
    public void SaveLogsHandsTheEncryptedLogToTheSaveDialog()
    {
        var cut = OpenSerial2();
        PickGolf(cut);
        Run(cut, "Connect", "ECU connected");

        Click(cut, "button", "Save logs");

        // The save goes through an async handler, so the test waits until Data is filled.
        cut.WaitForAssertion(() => Assert.NotNull(saved.Data));
        Assert.EndsWith(".dat", saved.Name);
        // The saved bytes are only readable after CryptoService decrypts them; finding the connect
        // line shows the page wrote its log.
        Assert.Contains("ECU connected", Encoding.UTF8.GetString(new CryptoService().Decrypt(saved.Data)));
        // Disconnects so the ECU session does not outlive the test.
        Run(cut, "Disconnect", "ECU disconnected");
    }

    [Fact]
    public void PickedVariantRunsTheLibraryActionsAndTheLogClears()
    {
        var cut = OpenSerial2();
        PickGolf(cut);

        Run(cut, "Connect", "ECU connected");
        Run(cut, "Read VIN", "VIN: WVWZZZ1KZAW123456");
        Run(cut, "Read software number", "Software number: 03L906018JK 0004");
        // Run matches only the count line; the next two asserts check that known codes get their
        // text from the server's table and an unlisted one is shown as unknown.
        Run(cut, "Read trouble codes", "4 trouble code(s)");   // named from the server's table (Protocol/MenuFile)
        Assert.Contains("P0401-00 EGR flow insufficient (status 09)", cut.Find(".log").TextContent);
        Assert.Contains("P1570-00 unknown code (status 28)", cut.Find(".log").TextContent);
        Run(cut, "Clear trouble codes", "Trouble codes cleared");
        // After clearing, the same read reports zero, so the clear reached the box.
        Run(cut, "Read trouble codes", "0 trouble code(s)");
        Run(cut, "Disconnect", "ECU disconnected");
        // The static connection flag must drop after Disconnect.
        Assert.False(N.C.EcuConnect);

        Click(cut, "button", "Clear log");
        cut.WaitForAssertion(() => Assert.Equal("", cut.Find(".log").TextContent.Trim()));
    }

    [Fact]
    public void LibraryQuestionsOpenOnTheMainWindowAndReturnTheAnswer()
    {
        // Both are static multicast delegates, so handlers from earlier renders would otherwise
        // still be attached and answer first.
        N.C.ShowMessageBoxFunc = null;   // handlers earlier renders of /serial2 added
        N.C.AskUserModal = null;
        var cut = OpenSerial2();
        PickGolf(cut);
        // Picking a vehicle is what attaches the page's question handler.
        cut.WaitForAssertion(() => Assert.NotNull(N.C.AskUserModal), TimeSpan.FromSeconds(10));

        // the library asks from its own thread while the UI thread runs its dispatcher
        var (answer, odometer) = avalonia.Value.Dispatch(async () =>
        {
            // Task.Run blocks a pool thread on the library call while this dispatcher callback
            // awaits, so the UI thread stays free to open the dialog. Calling it here directly
            // would block the thread the dialog needs.
            var box = Task.Run(() => N.C.ShowMessageBox("Box", "Continue?", N.C.MessageBoxButtons.YesNo));
            var msg = await Dialog("Box");
            Assert.Equal("MsgBox.MessageBox", msg.GetType().FullName);
            // Raising Click on the button runs the same handler a real press would.
            msg.GetLogicalDescendants().OfType<Button>().First(b => (string)b.Content == "Yes").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var answer = await box;

            var ask = Task.Run(() => N.C.AskUser("Odometer?"));
            var question = await Dialog("Question?");
            Assert.Contains(question.GetLogicalDescendants().OfType<Label>(), l => (string)l.Content == "Odometer?");
            question.GetLogicalDescendants().OfType<TextBox>().Single().Focus();
            // The text box has focus, so KeyTextInput types into it.
            question.KeyTextInput("123456");
            question.GetLogicalDescendants().OfType<Button>().First(b => (string)b.Content == "OK").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            return (answer, await ask);
        }, default).Result;

        Assert.Equal(N.C.MessageBoxResult.Yes, answer);
        Assert.Equal("123456", odometer);
        // Both dialogs have closed, so no window is left owned by the main window.
        Assert.Empty(avalonia.Value.Dispatch(() => mainWindow.Value.OwnedWindows.ToList(), default).Result);
    }

    [Fact]
    public void Serial2OpenedAgainAddsItsLibraryQuestionHandlersOnce()
    {
        N.C.ShowMessageBoxFunc = null;
        N.C.AskUserModal = null;
        for (var i = 0; i < 2; i++)
        {
            // On the first pass this disposes nothing; on the second it disposes the page from the
            // first pass before rendering again.
            DisposeComponentsAsync().Wait();   // the user leaves /serial2 and comes back
            var cut = OpenSerial2();
            PickGolf(cut);
            // The newest handler in the invocation list must belong to the SerialWindow2 rendered
            // in this pass, not to an earlier one.
            cut.WaitForAssertion(() => Assert.Same(cut.FindComponent<SerialWindow2>().Instance, N.C.AskUserModal?.GetInvocationList().Last().Target), TimeSpan.FromSeconds(10));
        }

        // After two renders each list still holds one handler, so a new render replaces the old
        // handler instead of adding another.
        Assert.Single(N.C.ShowMessageBoxFunc.GetInvocationList());
        Assert.Single(N.C.AskUserModal.GetInvocationList());
    }

    [Fact]
    public void Serial2MenuOutlivesAFailedBrandRequest()
    {
        // Every later server call with this session is refused.
        api.sessionID = "expired";   // the server refuses the brand list
        var escaped = new List<object>();   // what would end the Blazor Server circuit: the dispatcher's unhandled exceptions
        // The Dispatcher's UnhandledException event is not public, so reflection fetches its add
        // accessor and subscribes a handler that records whatever escapes the renderer.
        typeof(Microsoft.AspNetCore.Components.Dispatcher).GetEvent("UnhandledException", BindingFlags.Instance | BindingFlags.NonPublic)!
            .GetAddMethod(true)!.Invoke(Renderer.Dispatcher, new object[] { (UnhandledExceptionEventHandler)((_, e) => escaped.Add(e.ExceptionObject)) });

        var cut = Render<Index>();

        cut.WaitForAssertion(() =>
        {
            // FindComponent throws until the menu exists, so WaitForAssertion keeps retrying.
            cut.FindComponent<SerialMenu2>();
            Assert.DoesNotContain("class=\"load\"", cut.Markup);
        }, TimeSpan.FromSeconds(90));
        Thread.Sleep(3000);   // the menu's request fails meanwhile
        // The failed brand request must be handled inside the page: nothing escaped, and the
        // interface menu was never shown.
        Assert.Empty(escaped);
        Assert.DoesNotContain("interfaceMenuContainer", cut.Markup);
    }

    /// <summary>
    /// Polls the main window's owned windows 500 times at 20 ms apart, about 10 s, for one with the
    /// given title. It runs on the UI thread, and each await lets the dispatcher open the dialog.
    /// </summary>
    static async Task<Window> Dialog(string title)
    {
        for (var i = 0; i < 500; i++, await Task.Delay(20))
            if (mainWindow.Value.OwnedWindows.FirstOrDefault(w => w.Title == title) is { } w) return w;
        throw new TimeoutException(title);
    }

    [Fact]
    public async Task ScriptReadsInputParamsAndWritesOutputParams()
    {
        N.C.InputParams["km"] = "1000";

        // 1000 × 0.621371 = 621.371, which the "0" format rounds to "621". The script's last
        // expression, "done", becomes its result.
        var result = await N.C.ExecuteScript("N.C.OutputParams[\"miles\"] = (int.Parse(N.C.InputParams[\"km\"]) * 0.621371).ToString(\"0\"); \"done\"");

        Assert.Equal("done", result);
        Assert.Equal("621", N.C.OutputParams["miles"]);
    }

    [Fact]
    public void SendAndReciveCommandReturnsTheBoxReplyOrNothingWhenClosed()
    {
        // The last listed port is passed by name, and false opens it without the receive loop the
        // next test uses.
        N.C.OpenPort(N.C.GetPorts().Last(), false);

        var reply = N.C.SendAndReciveCommand(0xE2, Array.Empty<byte>());

        // The reply's first six bytes echo command E2 with a length of 8, and the serial number
        // fills bytes 8 to 15.
        Assert.Equal(new byte[] { 0xCC, 0x33, 0xE2, 0x00, 8, 0 }, reply.Take(6));
        Assert.Equal("4254010000004D2A", Convert.ToHexString(reply, 8, 8));
        N.C.ClosePort();
        // With the port closed the call returns an empty array instead of throwing.
        Assert.Empty(N.C.SendAndReciveCommand(0xE2, Array.Empty<byte>()));
    }

    [Fact]
    public void SendAndReciveCommandGetsItsReplyWhileTheReceiveLoopRuns()
    {
        N.C.OpenPort(N.C.GetPorts().Last(), true);
        Thread.Sleep(500);   // the receive loop is reading

        // Two calls in a row each get their own reply, so the running receive loop does not
        // swallow them.
        for (var i = 0; i < 2; i++)
            Assert.Equal("4254010000004D2A", Convert.ToHexString(N.C.SendAndReciveCommand(0xE2, Array.Empty<byte>()).Skip(8).ToArray()));
        N.C.ClosePort();
    }

    [Fact]
    public void KoparkaSendThenCheckStatusDecodesTheVin()
    {
        // The library sends its own SessionID to the server, so it is given the test's logged-in
        // one.
        N.C.SessionID = api.sessionID;

        var started = N.C.KoparkaSend("Golf VII", "WVWZZZ1KZAW123456", new List<string> { "62 F1 90 57 56 57" });
        // Gives the server time to move the job from processing to done before the status is
        // checked.
        Thread.Sleep(2100);
        var done = N.C.KoparkaCheckStatus("WVWZZZ1KZAW123456");

        Assert.Equal("processing", started.Status);
        Assert.Equal("done", done.Status);
        Assert.Equal("WVW", done.Data["WMI"]);
        Assert.Equal("Golf VII", done.Data["Model"]);
    }

    [Fact]
    public void UdsReadsTheVinAndMapsANegativeAnswer()
    {
        N.C.OpenPort(N.C.GetPorts().Last(), false);
        // Starts from a closed UDS session so EnsureConnection sets up a new one on this port.
        UDS.Close_UDS1();

        // 500000 is the bitrate, with 0x7E0 as the request ID and 0x7E8 as the response ID.
        Assert.True(UDS.EnsureConnection(500000, (ushort)0x7E0, (ushort)0x7E8));
        // Service 22 with identifier F1 90 reads the VIN.
        Assert.Equal(UDS.ErrorCode.OK, UDS.ExecuteService(0x22, new byte[] { 0xF1, 0x90 }, out var vin));
        // The VIN starts at offset 11: the 8-byte header and then the echoed 62 F1 90.
        Assert.Equal("WVWZZZ1KZAW123456", Encoding.ASCII.GetString(vin, 11, vin.Length - 11));
        // 7F 22 31 is a negative answer (request out of range), which ExecuteService maps to NOK
        // while still returning the bytes.
        Assert.Equal(UDS.ErrorCode.NOK, UDS.ExecuteService(0x22, new byte[] { 0x12, 0x34 }, out var negative));
        Assert.Equal(new byte[] { 0x7F, 0x22, 0x31 }, negative.Skip(8));
        Assert.True(UDS.Close_UDS1());
    }

    [Fact]
    public void UdsWaitsOutResponsePendingForAShortAnswer()
    {
        N.C.OpenPort(N.C.GetPorts().Last(), false);
        UDS.Close_UDS1();
        Assert.True(UDS.EnsureConnection(500000, (ushort)0x7E0, (ushort)0x7E8));
        // The box first answers with response pending, then sends the real reply.
        N.BoxSimulator.Box.PendingFirst = true;
        try
        {
            // pending trouble codes (status mask 04): none, so the answer is 59 02 FF
            var read = Task.Run(() => UDS.ExecuteService(0x19, new byte[] { 0x02, 0x04 }, out var answer) == UDS.ErrorCode.OK ? answer.Skip(8).ToArray() : null);

            Assert.True(read.Wait(TimeSpan.FromSeconds(5)));
            Assert.Equal(new byte[] { 0x59, 0x02, 0xFF }, read.Result);
        }
        finally
        {
            // Reset even on failure, because the box is shared by every test in the process.
            N.BoxSimulator.Box.PendingFirst = false;
            UDS.Close_UDS1();
        }
    }
}

/// <summary>The save dialog as the user would answer it: keeps what the page hands it.</summary>
public class SavedFile : BrileTia.Services.FileDialogService
{
    /// <summary>
    /// Null until the page saves something; the save test polls it.
    /// </summary>
    public string Name;
    public byte[] Data;
    public SavedFile() : base(null, new CryptoService()) { }
    public override Task SaveFileDialog(string fileName, byte[] data) { Name = fileName; Data = data; return Task.CompletedTask; }
}
