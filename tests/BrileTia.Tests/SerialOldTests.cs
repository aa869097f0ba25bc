using System.IO.Ports;
using System.Reflection;
using System.Text;
using BrileTia;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.DependencyInjection;
using SerialDeviceStub;

namespace BrileTia.Tests;

/// <summary>/serialOld on the serial adapter stand-in (socat pseudo-terminal) and the server stand-in, logged in as a licensed user.</summary>
public class SerialOldTests : BunitContext
{
    /// <summary>
    /// Each instance gets a device under its own path, built from a GUID in "N" format (32 hex
    /// digits, no dashes), so no two tests share a path.
    /// </summary>
    readonly SerialDevice device = SerialDevice.Start($"/tmp/briletia-test-{Guid.NewGuid():N}");

    public SerialOldTests()
    {
        Services.AddBrileTia(ServerStandIn.Configuration, null);
        JSInterop.Mode = JSRuntimeMode.Loose;
        // Logging in before any render means each page built in a test already finds a session in
        // the ApiService.
        ServerLogin.LogIn(Services, "jan", "jan123");
    }

    protected override void Dispose(bool disposing)
    {
        // PortManager.Instance() is shared by the whole process, so the port is closed first,
        // while the device still exists, and the next test starts with it closed.
        PortManager.Instance().ClosePort();
        device.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Runs the action on the renderer's dispatcher and blocks until it ends, because the page
    /// re-renders on its own while it loads.
    /// </summary>
    static void Do(IRenderedComponent<BrileTia.Pages.serial.Index> cut, Action a) => cut.InvokeAsync(a).Wait();

    IRenderedComponent<BrileTia.Pages.serial.Index> Open()
    {
        var cut = Render<BrileTia.Pages.serial.Index>();
        // The VAG option in the brand list shows that the page has loaded its catalogue before the
        // port select is touched.
        cut.WaitForAssertion(() => Assert.Contains("<option value=\"VAG\"", cut.Markup));
        Do(cut, () => cut.Find("select").Change(device.PortName));   // a pseudo-terminal is never in the OS list: set the port as typed
        Do(cut, () => cut.Find("button").Click());
        // Polls at most 40 times, 100 ms apart, for about 4 seconds, re-rendering before each
        // check. If the text never appears, the loop just ends and the caller's asserts report it.
        for (int i = 0; i < 40 && !cut.Markup.Contains("connected to port: " + device.PortName); i++)
        {
            Thread.Sleep(100);
            cut.Render();
        }
        return cut;
    }

    IRenderedComponent<BrileTia.Pages.serial.Index> Pick(string brand, string component, string type, bool connect = true)
    {
        // With connect false the page is rendered without touching the port, for tests that need
        // only the selects or the unconnected path.
        var cut = connect ? Open() : Render<BrileTia.Pages.serial.Index>();
        cut.WaitForAssertion(() => Assert.Contains($"<option value=\"{brand}\"", cut.Markup));
        // Selects are taken by position: 0 is the port, 1 the brand, 2 the component and 3 the
        // type. Each change waits until its option is present, since each list only offers values
        // once the previous choice is made.
        Do(cut, () => cut.FindAll("select")[1].Change(brand));
        cut.WaitForAssertion(() => Assert.Contains($"<option value=\"{component}\"", cut.Markup));
        Do(cut, () => cut.FindAll("select")[2].Change(component));
        cut.WaitForAssertion(() => Assert.Contains($"<option value=\"{type}\"", cut.Markup));
        Do(cut, () => cut.FindAll("select")[3].Change(type));
        // "Commands" in the markup marks that the ECU for the chosen type and its command buttons
        // are shown.
        cut.WaitForAssertion(() => Assert.Contains("Commands", cut.Markup));
        return cut;
    }

    [Fact]
    public void PortListShowsTheOsSerialPorts()
    {
        var cut = Render<BrileTia.Pages.serial.Index>();

        var options = cut.Find("select").QuerySelectorAll("option").Select(o => o.GetAttribute("value"));
        // The options must equal the OS list exactly and in order, so the pseudo-terminal path is
        // not among them.
        Assert.Equal(SerialPort.GetPortNames(), options);
    }

    [Fact]
    public void ConnectOpensThePort()
    {
        var cut = Open();

        Assert.Contains("connected to port: " + device.PortName, cut.Markup);
        Assert.True(PortManager.Instance().Status().ConnectionStatus);
    }

    [Fact]
    public void BrandComponentTypeShowTheEcuAndItsCommands()
    {
        var cut = Pick("VAG", "Engine", "EDC17C64");

        Assert.Contains("Bosch EDC17C64 (UDS)", cut.Markup);
        Assert.Contains("EDC17_UDS", cut.Markup);
        Assert.Equal(new[] { "Read VIN", "Read software number", "Extended session" }, cut.FindAll("button.primary").Select(b => b.TextContent));
    }

    [Fact]
    public void CommandRunsOpenStepsCloseAndShowsThePositiveReply()
    {
        var cut = Pick("VAG", "Engine", "EDC17C64");

        Do(cut, () => cut.FindAll("button.primary")[0].Click());   // Read VIN

        // One command gives three reply lines (open, request, close); up to five seconds are
        // allowed for the device round trips.
        cut.WaitForAssertion(() => Assert.Equal(3, cut.FindAll("li").Count), TimeSpan.FromSeconds(5));
        var replies = cut.FindAll("li").Select(li => li.TextContent).ToList();
        Assert.Contains("OPEN", replies[0]);
        Assert.Contains("REQUEST", replies[1]);
        Assert.Contains("VIN WVWZZZ1KZAW123456", replies[1]);
        Assert.Contains("DID F190", replies[1]);
        Assert.Contains("CLOSE", replies[2]);
        // Every step, the request included, must carry error code 0x0.
        Assert.All(replies, r => Assert.Contains("Error 0x0", r));
    }

    [Fact]
    public void SingleByteFieldsMatchTheirTwoDigitCatalogueValues()
    {
        var cut = Pick("VAG", "Engine", "EDC17C64");

        // The third button is taken here; the device's reply 50 03 has to be mapped onto the
        // catalogue fields by value.
        Do(cut, () => cut.FindAll("button.primary")[2].Click());   // Extended session: 10 03 answered 50 03 ...

        cut.WaitForAssertion(() => Assert.Equal(3, cut.FindAll("li").Count), TimeSpan.FromSeconds(5));
        var replies = cut.FindAll("li").Select(li => li.TextContent).ToList();
        // Single bytes are shown as two hex digits: the SID byte 0x50 as "50" and the session byte
        // 0x03 as "03".
        Assert.Contains("SID 50", replies[1]);
        Assert.Contains("Session 03", replies[1]);
        Assert.Contains("CLOSE", replies[2]);
    }

    [Fact]
    public void ReplyLinesWithBlankItemsParseAndAShortReplyIsNotValid()
    {
        // The line has a double space and a trailing space, yet it still parses into exactly the
        // three fields.
        var open = new N.ResponseObject("UDS=OPEN  ID=0x1 ERROR=0x0 ");
        Assert.Equal(("OPEN", "0x1", "0x0"), (open.Uds, open.Id, open.Error));

        // GetMessage is not public, so it is reached by reflection, and the JSON is turned into
        // the type of its first parameter as read from the method itself.
        var getMessage = typeof(BrileTia.Pages.serial.Connector).GetMethod("GetMessage", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var positive = JObject.Parse("""{ "payload": [ { "datatype": "DT_Byte_1", "name": "SID", "value": "0x62", "byte_index": 0 }, { "datatype": "DT_Byte_2", "name": "DID", "value": "0xF190", "byte_index": 1 } ] }""")
            .ToObject(getMessage.GetParameters()[0].ParameterType)!;   // Read VIN's positive reply, as the catalogue gives it
        // The catalogue's reply needs three bytes: SID at index 0 and a two-byte DID at index 1.
        // The reply gives LEN=0x2 with only 62 and F1, so the DID lacks its second byte and the
        // message must not be valid.
        var msg = (N.ResponseMessage)getMessage.Invoke(new BrileTia.Pages.serial.Connector(), new object[] { positive, new N.ResponseObject("UDS=REQUEST ID=0x1 ERROR=0x0 LEN=0x2 DATA=62F1") })!;
        Assert.False(msg.Valid);
    }

    [Fact]
    public void SendAndReceiveGivesUpOnAnUnansweredCommand()
    {
        var pm = PortManager.Instance();
        // Opens the shared port directly, without the page; "OK" is the expected answer.
        Assert.Equal("OK", pm.OpenPort(device.PortName, false));

        // Run as a task so the test can bound the wait: the call must give up within 10 seconds
        // and return an empty string.
        var unanswered = Task.Run(() => pm.SendAndReciveCommand(""));   // the device answers no empty line
        Assert.True(unanswered.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal("", unanswered.Result);
        // After giving up, the same port must still give the exact one-line reply to a real open
        // command, with nothing left over from the unanswered one.
        Assert.Equal("UDS=OPEN ID=0x1 ERROR=0x0", pm.SendAndReciveCommand("UDS=OPEN PHYSICAL=CAN1 BAUDRATE=500000 CAN_TX=0x7E0 CAN_RX=0x7E8"));
    }

    [Fact]
    public void ComponentOfTheSameNameUnderANewBrandLoadsItsTypes()
    {
        var cut = Pick("VAG", "Engine", "EDC17C64", connect: false);

        // Both brands have a component named Engine. Choosing it again under BMW must load BMW's
        // types, such as EDC17C41, instead of keeping the VAG list.
        Do(cut, () => cut.FindAll("select")[1].Change("BMW"));
        cut.WaitForAssertion(() => Assert.Contains("<option value=\"Engine\"", cut.Markup));
        Do(cut, () => cut.FindAll("select")[2].Change("Engine"));

        cut.WaitForAssertion(() => Assert.Contains("<option value=\"EDC17C41\"", cut.Markup));
    }

    [Fact]
    public void NegativeReplyIsShownAndTheChannelClosed()
    {
        var cut = Pick("VAG", "Engine", "SIMOS18");

        // The third button on SIMOS18 gets a negative reply.
        Do(cut, () => cut.FindAll("button.primary")[2].Click());   // Read spare part number: the ECU has no DID F187

        cut.WaitForAssertion(() => Assert.Equal(3, cut.FindAll("li").Count), TimeSpan.FromSeconds(5));
        var replies = cut.FindAll("li").Select(li => li.TextContent).ToList();
        // The reply shows its 7F code and none of the positive reply's fields, and the close step
        // still runs and ends with error 0x0.
        Assert.Contains("NRC 7F", replies[1]);
        Assert.DoesNotContain("Spare part", replies[1]);
        Assert.Contains("CLOSE", replies[2]);
        Assert.Contains("Error 0x0", replies[2]);
    }

    [Fact]
    public void OpenRefusedAsAlreadyOpenClosesThatChannel()
    {
        var cut = Pick("VAG", "Airbag", "5Q0959655");

        Do(cut, () => cut.FindAll("button.primary")[0].Click());   // no ECU answers on 0x715: the step fails and the channel stays open
        cut.WaitForAssertion(() => Assert.Contains("Error 0x23", cut.Find("ul").TextContent), TimeSpan.FromSeconds(5));
        // The second click's open is refused with 0x20 and the page then closes the channel. The
        // list ends with four lines: the refused OPEN third and a successful CLOSE fourth.
        Do(cut, () => cut.FindAll("button.primary")[0].Click());

        cut.WaitForAssertion(() => Assert.Equal(4, cut.FindAll("li").Count), TimeSpan.FromSeconds(5));
        var replies = cut.FindAll("li").Select(li => li.TextContent).ToList();
        Assert.Contains("OPEN", replies[2]);
        Assert.Contains("Error 0x20", replies[2]);
        Assert.Contains("CLOSE", replies[3]);
        Assert.Contains("Error 0x0", replies[3]);
    }

    [Fact]
    public void CommandWithoutAnOpenPortAsksToConnect()
    {
        // Closed here in case an earlier test left the process-wide port open.
        PortManager.Instance().ClosePort();
        var cut = Pick("VAG", "Engine", "EDC17C64", connect: false);

        Do(cut, () => cut.FindAll("button.primary")[0].Click());

        // The page answers with a prompt and sends nothing, so no reply lines appear.
        Assert.Contains("Please connect device first", cut.Markup);
        Assert.Empty(cut.FindAll("li"));
    }
}
