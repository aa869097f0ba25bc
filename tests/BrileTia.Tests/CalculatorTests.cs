/*
 * Drives the calculator pages against ServerStandIn after logging in through ServerLogin.
 * PickedFileContext provides `picked`, whose Next entry is the file returned by the page's next
 * file pick. Controller-browser tests use Search to submit a product number, then read the two
 * database explorers: the first lists controllers of the same type, the second the files or
 * folders. Failure cases render the component inside MainLayout, because the confirmation dialog
 * appears there. Tokens asks the server for the account's balance, so a purchase can be checked
 * against the server rather than only the page.
 */
using System.Text;
using BrileTia;
using BrileTia.Pages.calculator;
using BrileTia.Services;
using BrileTia.Shared;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using ByCategory = BrileTia.Pages.calculator.Index;

namespace BrileTia.Tests;

/// <summary>/calculator, /bosch-controller with the server file database, and /calculatorByCategory, on the server stand-in.</summary>
public class CalculatorTests : PickedFileContext
{
    /// <summary>
    /// Posts a search for the path "NoPATH" to the files endpoint and returns the JSON's token
    /// count. It calls the server directly, not through the page.
    /// </summary>
    static int Tokens(ApiService api)
    {
        using var http = new HttpClient();
        var body = new StringContent("{\"path\":\"NoPATH\"}", Encoding.UTF8, "application/json");
        return (int)JObject.Parse(http.PostAsync(ServerStandIn.Url + "/api/pliki/search?sessionID=" + api.sessionID, body).Result.Content.ReadAsStringAsync().Result)["tokeny"];
    }

    /// <summary>
    /// Change sets the input's value through its change handler before Submit fires the form's
    /// submit, so the search sees the number.
    /// </summary>
    static void Search(IRenderedComponent<Bosch> cut, string productNumber)
    {
        Act.Change(cut, () => cut.Find("input[name='Product number']"), productNumber);
        Act.Submit(cut, () => cut.Find("form.searchInput"));
    }

    [Fact]
    public void CalculatorOpensTheBoschBrowserAndEachCategory()
    {
        ServerLogin.LogIn(Services, "jan", "jan123");
        var cut = Render<Calculator>();
        // Lists the navigation links in order: the controller browser first, then one category
        // link each.
        cut.WaitForAssertion(() => Assert.Equal(
            new[] { "/bosch-controller", "/calculatorByCategory?Category=Airbag", "/calculatorByCategory?Category=Dashboard", "/calculatorByCategory?Category=Immobiliser" },
            cut.FindAll("nav a").Select(a => a.GetAttribute("href"))));
    }

    [Fact]
    public void BoschFindsTheControllerAndOthersOfItsType()
    {
        ServerLogin.LogIn(Services, "jan", "jan123");
        var cut = Render<Bosch>();
        Search(cut, "0281017555");
        Assert.Contains("EDC17C46", cut.Find(".sterownikInfo").TextContent);
        // The first explorer lists the found controller and others of the same type in server
        // order.
        var others = cut.FindAll(".databaseExplorer")[0].QuerySelectorAll(".databaseItem").Select(e => e.TextContent).ToList();
        Assert.Equal(new[] { "0281017555", "0281018446", "0281017947" }, others);
        Assert.Contains("0281017555_1037512345_dpf_off.bin", cut.FindAll(".databaseExplorer")[1].TextContent);

        // Picking the second controller replaces the file list and the info box with that
        // controller's.
        Act.Click(cut, () => cut.FindAll(".databaseExplorer")[0].QuerySelectorAll(".databaseItem")[1]);
        cut.WaitForAssertion(() => Assert.Contains("0281018446_1037520115_ori.bin", cut.FindAll(".databaseExplorer")[1].TextContent));
        Assert.Contains("0281018446", cut.Find(".sterownikInfo").TextContent);
    }

    [Fact]
    public void BoschUnknownNumberLeavesTheResultsEmpty()
    {
        ServerLogin.LogIn(Services, "jan", "jan123");
        var cut = Render<Bosch>();
        Search(cut, "0000000000");
        // Split with a null separator breaks on any whitespace and drops empty pieces, so only the
        // labels remain, with no values after them.
        Assert.Equal("Product number ECU Type", string.Join(" ", cut.Find(".sterownikInfo").TextContent.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)));
        Assert.Empty(cut.FindAll(".databaseItem"));
    }

    [Fact]
    public void BoschShowsAFailedLookup()
    {
        var api = ServerLogin.LogIn(Services, "jan", "jan123");
        // Renders inside MainLayout so its confirmation dialog exists for the failure message.
        var layout = Render<MainLayout>(p => p.Add(x => x.Body, b => { b.OpenComponent<Bosch>(0); b.CloseComponent(); }));
        var cut = layout.FindComponent<Bosch>();
        // Set after the render, so only the search request is refused.
        api.sessionID = "ended";   // the session has expired at the server
        Search(cut, "0281017555");
        layout.WaitForAssertion(() => Assert.Contains("Unknown or expired session", layout.Find(".confirmationDialog").TextContent));
        Assert.DoesNotContain("Loading...", cut.Markup);
    }

    [Fact]
    public void FileDatabaseBrowsesGoesBackAndBuysAFile()
    {
        var api = ServerLogin.LogIn(Services, "jan", "jan123");
        var cut = Render<Bosch>();
        Search(cut, "Bosch");
        // Reads the second explorer afresh on each call, because the list is re-rendered after
        // every navigation.
        IEnumerable<string> Items() => cut.FindAll(".databaseExplorer")[1].QuerySelectorAll(".databaseItem").Select(e => e.TextContent.Trim());
        void Open(string name) => Act.Click(cut, () => cut.FindAll(".databaseExplorer")[1].QuerySelectorAll(".databaseItem").Single(e => e.TextContent.Trim() == name));
        cut.WaitForAssertion(() => Assert.Equal(new[] { "Bosch" }, Items()));
        Open("Bosch");
        cut.WaitForAssertion(() => Assert.Contains("EDC17C64", Items()));
        Open("EDC17C64");
        cut.WaitForAssertion(() => Assert.Contains("/Bosch/EDC17C64/0281019447_1037541778_egr_off.bin", cut.Markup));
        // Back returns to the parent folder, whose list contains the sibling folders.
        Act.Click(cut, () => cut.Find("button.backButton"));
        cut.WaitForAssertion(() => Assert.Contains("MED17.5", Items()));
        Open("EDC17C64");
        cut.WaitForAssertion(() => Assert.Contains("/Bosch/EDC17C64/0281019447_1037541778_ori.bin", cut.Markup));

        var before = Tokens(api);
        Act.Click(cut, () => cut.FindAll(".databaseItem").Single(e => e.TextContent.Contains("_ori.bin")));
        // Buying asks for confirmation with the price first; the primary button accepts it.
        Assert.Contains("Downloading this file will cost 3 token(s).", cut.Find(".confirmationDialog").TextContent);
        Act.Click(cut, () => cut.Find(".confirmationDialog .primaryButton"));

        cut.WaitForAssertion(() => Assert.Contains("File 0281019447_1037541778_ori.bin has been sent to jan@warsztat.example. 3 token(s) charged", cut.Find(".confirmationDialog").TextContent));
        // The server balance drops by exactly the 3 tokens the dialog quoted.
        Assert.Equal(before - 3, Tokens(api));
    }

    [Fact]
    public void FileDatabaseIsRefusedForTheDemoUser()
    {
        ServerLogin.LogIn(Services, "demo", "demo");
        var layout = Render<MainLayout>(p => p.Add(x => x.Body, b => { b.OpenComponent<Bosch>(0); b.CloseComponent(); }));
        var cut = layout.FindComponent<Bosch>();
        Search(cut, "0281017555");
        layout.WaitForAssertion(() => Assert.Contains("Demo version does not allow to execute this action.", layout.Find(".confirmationDialog").TextContent));
        // The refused search leaves the file explorer empty.
        Assert.Empty(cut.FindAll(".databaseExplorer")[1].QuerySelectorAll(".databaseItem"));
    }

    /// <summary>An airbag EEPROM (AB-VAG-5Q0959655 layout) with two crash records and a correct checksum.</summary>
    static byte[] AirbagEeprom()
    {
        // Puts the version text at 16, the maker at 32, three date bytes at 48 (read back as
        // 2021-03-15), the VIN at 64 and the crash record count 2 at 256.
        var d = new byte[4096];
        Encoding.ASCII.GetBytes("V1.2").CopyTo(d, 16);
        Encoding.ASCII.GetBytes("TRW AUTOMOTIVE").CopyTo(d, 32);
        new byte[] { 0x15, 0x03, 0x21 }.CopyTo(d, 48);
        Encoding.ASCII.GetBytes("WVWZZZAUZGW123456").CopyTo(d, 64);
        d[256] = 2;
        // The sum of bytes 0 to 4093 wraps at 65536 in the ushort and is stored in the last two
        // bytes in the machine's byte order.
        ushort sum = 0;
        foreach (var b in d.AsSpan(0, 4094)) sum += b;
        BitConverter.GetBytes(sum).CopyTo(d, 4094);
        return d;
    }

    IRenderedComponent<ByCategory> OpenAirbagController()
    {
        // Navigates first so the component reads Category=Airbag from the URL when it renders.
        Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>().NavigateTo("/calculatorByCategory?Category=Airbag");
        var cut = Render<ByCategory>();
        cut.WaitForAssertion(() => Assert.Contains("VAG 5Q0959655 (95320 EEPROM)", cut.Find(".calculatorList").TextContent));
        Assert.DoesNotContain("BMW", cut.Find(".calculatorList").TextContent);
        Act.Click(cut, () => cut.FindAll(".calculatorList .databaseItem").Single(e => e.TextContent.Contains("VAG 5Q0959655")));
        // Opening the controller shows its load button with the expected EEPROM size.
        cut.WaitForAssertion(() => Assert.Contains("Load EEPROM 95320 (4096 bytes)", cut.Markup));
        return cut;
    }

    [Fact]
    public void CalculatorReadsTheFileShowsTheAlertAndResets()
    {
        var api = ServerLogin.LogIn(Services, "jan", "jan123");
        var cut = OpenAirbagController();
        // Before a file is read the table shows placeholder dashes, and reading stays disabled
        // until a file is loaded.
        Assert.Contains("-----", cut.Find(".calculatorSterownik .settingsTable").TextContent);
        Assert.True(cut.Find(".readButton").HasAttribute("disabled"));

        // Queues the EEPROM, which the load button's file pick then returns.
        picked.Next = ("airbag.bin", AirbagEeprom());
        Act.Click(cut, () => cut.FindAll("button").Single(b => b.TextContent.StartsWith("Load EEPROM")));
        Assert.Contains("airbag.bin", cut.Find(".loadedFile").TextContent);
        Act.Click(cut, () => cut.Find(".readButton"));

        cut.WaitForAssertion(() => Assert.Contains("WVWZZZAUZGW123456", cut.Find(".calculatorSterownik .settingsTable").TextContent));
        var table = cut.Find(".calculatorSterownik .settingsTable").TextContent;
        Assert.Contains("TRW AUTOMOTIVE", table);
        Assert.Contains("2021-03-15", table);
        Assert.Contains("OK (", table);
        Assert.Contains("Crash data stored: 2 record(s).", cut.Find(".confirmationDialog").TextContent);
        // The page's token count must match the server's balance after the read.
        cut.WaitForAssertion(() => Assert.Equal(Tokens(api).ToString(), cut.Find(".calculatorSterownik b.tokens").TextContent));

        // The destructive button resets the view, removing the controller panel and returning to
        // the list.
        Act.Click(cut, () => cut.Find(".calculatorSterownik .destructiveButton"));
        Assert.Empty(cut.FindAll(".calculatorSterownik"));
        Assert.Contains("VAG 5Q0959655", cut.Find(".calculatorList").TextContent);
    }

    [Fact]
    public void CalculatorLetsGoOfTheRefreshWhenLeft()
    {
        ServerLogin.LogIn(Services, "jan", "jan123");
        OpenAirbagController();
        // Refresh is set while the page is shown; disposing the page must clear it again.
        Assert.NotNull(Services.GetRequiredService<RefreshService>().Refresh);

        DisposeComponentsAsync().Wait();
        Assert.Null(Services.GetRequiredService<RefreshService>().Refresh);
    }

    [Fact]
    public void CalculatorWrongFileGivesTheWrongFileDialog()
    {
        ServerLogin.LogIn(Services, "jan", "jan123");
        var cut = OpenAirbagController();
        // 100 bytes instead of the 4096 the controller expects, so the read is rejected.
        picked.Next = ("short.bin", new byte[100]);
        Act.Click(cut, () => cut.FindAll("button").Single(b => b.TextContent.StartsWith("Load EEPROM")));
        Act.Click(cut, () => cut.Find(".readButton"));

        cut.WaitForAssertion(() => Assert.Contains("Wrong file, please check if loaded file is correct.", cut.Find(".confirmationDialog").TextContent));
        // The loading indicator must go away after the error.
        Assert.DoesNotContain("Loading...", cut.Markup);
    }
}
