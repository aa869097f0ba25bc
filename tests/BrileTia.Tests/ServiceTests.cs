using AngleSharp.Dom;
using BrileTia;
using BrileTia.Pages.service;
using BrileTia.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace BrileTia.Tests;

/// <summary>Finds and fires on the renderer's thread and waits for the handler: the pages re-render on their own while they load.</summary>
public static class Act
{
    /// <summary>
    /// find runs inside the dispatcher call, so the element comes from the current render tree and
    /// not from one a later re-render replaced.
    /// </summary>
    public static void Click<T>(IRenderedComponent<T> cut, Func<IElement> find) where T : IComponent => cut.InvokeAsync(() => find().ClickAsync(new MouseEventArgs())).Wait();
    public static void Submit<T>(IRenderedComponent<T> cut, Func<IElement> find) where T : IComponent => cut.InvokeAsync(() => find().SubmitAsync(EventArgs.Empty)).Wait();
    public static void Change<T>(IRenderedComponent<T> cut, Func<IElement> find, string value) where T : IComponent => cut.InvokeAsync(() => find().ChangeAsync(new ChangeEventArgs { Value = value })).Wait();
}

/// <summary>What the open-file dialog hands back when the user picks a file.</summary>
public class PickedFile : FileDialogService
{
    /// <summary>
    /// Set by the test before the click that opens the dialog; every dialog call returns this value
    /// until it is changed.
    /// </summary>
    public (string, byte[]) Next;
    public PickedFile() : base(null, null) { }
    public override Task<(string, byte[])> OpenFileDialog() => Task.FromResult(Next);
}

/// <summary>The program's services on the server stand-in, with the open-file dialog answered by the test.</summary>
public abstract class PickedFileContext : BunitContext
{
    protected readonly PickedFile picked = new();

    protected PickedFileContext()
    {
        Services.AddBrileTia(ServerStandIn.Configuration, null);
        // Registered after AddBrileTia, so this instance is the one resolved for
        // FileDialogService.
        Services.AddSingleton<FileDialogService>(picked);
        JSInterop.Mode = JSRuntimeMode.Loose;
        // ApiService starts its watchdog loop (an endless async void) when it is built: built here, outside the
        // test method, so that xunit does not wait for that loop to end.
        Services.GetRequiredService<ApiService>();
    }
}

public class ServiceTests : PickedFileContext
{
    /// <summary>
    /// Read after clicks and submits to check where the page navigated.
    /// </summary>
    string Uri => Services.GetRequiredService<NavigationManager>().Uri;

    [Fact]
    public void ServiceListsRequestsAndOpensOne()
    {
        ServerLogin.LogIn(Services, "jan", "jan123");
        var cut = Render<Service>();
        // A balance made only of digits shows that the page has finished loading.
        cut.WaitForAssertion(() => Assert.Matches(@"^\d+$", cut.Find(".tokens b").TextContent));
        Assert.Contains("Octavia III - 04L906021DT", cut.Find(".serviceItemsList").TextContent);
        Assert.Contains("Status: Done", cut.Markup);

        // The item with part number 04L906021DT must lead to request 1.
        Act.Click(cut, () => cut.FindAll(".serviceItem").Single(e => e.TextContent.Contains("04L906021DT")));

        Assert.EndsWith("/service-item/1", Uri);
    }

    IRenderedComponent<NewService> FillNewRequest(string type, string partNumber)
    {
        var cut = Render<NewService>();
        cut.WaitForAssertion(() => Assert.Matches(@"^\d+$", cut.Find(".tokens b").TextContent));   // types, then the balance
        Assert.Contains(type, cut.Find(".menuColumn").TextContent);
        Assert.EndsWith("/icon/dpf", cut.Find(".itemName img").GetAttribute("src"));
        Act.Click(cut, () => cut.FindAll(".itemName").Single(e => e.TextContent.Contains(type)));
        // Set before the click, because the dialog is answered during it.
        picked.Next = ("dump.bin", new byte[] { 1, 2, 3 });
        Act.Click(cut, () => cut.FindAll("button").First(b => b.TextContent == "Load FLASH"));
        Assert.Contains("[FLASH] dump.bin", cut.Markup);
        var values = new[] { "Bosch", "EDC17C46", "TC1797", partNumber, "1037512345", "BrileTia OBD", "Volkswagen", "Golf VII", "2.0 TDI", "2015", "Manual", "test request" };
        // Inputs are filled by position, in the order of values. The lambda reads the shared loop
        // variable i while Act.Change is still waiting, so each call sees its own index.
        for (int i = 0; i < values.Length; i++)
            Act.Change(cut, () => cut.FindAll("form input")[i], values[i]);
        return cut;
    }

    [Fact]
    public void NewRequestIsSentAndShowsInTheList()
    {
        ServerLogin.LogIn(Services, "jan", "jan123");
        var cut = FillNewRequest("DPF removal", "0281099901");
        // DPF removal must be priced at 5 tokens.
        Assert.Contains("5", cut.Find(".price").TextContent);

        Act.Submit(cut, () => cut.Find("form"));

        // Success navigates to the new item. A fresh Service render must then list the request by
        // car and part number.
        cut.WaitForAssertion(() => Assert.Contains("/service-item/", Uri));
        var list = Render<Service>();
        list.WaitForAssertion(() => Assert.Contains("Golf VII - 0281099901", list.Markup));
    }

    [Fact]
    public void NewRequestAboveTheBalanceIsRefused()
    {
        ServerLogin.LogIn(Services, "demo", "demo");   // 5 tokens
        var cut = FillNewRequest("Stage 1 tuning", "0281099902");   // costs 12
        var before = Uri;

        // With 5 tokens against a cost of 12, the page refuses before sending anything: a dialog
        // opens and the URI stays the same.
        Act.Submit(cut, () => cut.Find("form"));

        Assert.Contains("You have not enough tokens in your account", cut.Find(".confirmationDialog").TextContent);
        Assert.Equal(before, Uri);
    }

    [Fact]
    public void NewRequestRefusedByTheServerShowsItsMessage()
    {
        ServerLogin.LogIn(Services, "demo", "demo");   // 5 tokens: enough for the page, but the server refuses the demo user
        var cut = FillNewRequest("DPF removal", "0281099903");
        var before = Uri;

        // 5 tokens cover DPF removal, so the page sends the request. The server's refusal text is
        // shown, the loading indicator is cleared, and nothing navigates.
        Act.Submit(cut, () => cut.Find("form"));

        Assert.Contains("Demo version does not allow to execute this action.", cut.Find(".confirmationDialog").TextContent);
        Assert.DoesNotContain("Loading...", cut.Markup);
        Assert.Equal(before, Uri);
    }

    [Fact]
    public void NewRequestKeepsAFileOfEachType()
    {
        ServerLogin.LogIn(Services, "jan", "jan123");
        var cut = Render<NewService>();
        cut.WaitForAssertion(() => Assert.Matches(@"^\d+$", cut.Find(".tokens b").TextContent));
        Act.Click(cut, () => cut.FindAll(".itemName").Single(e => e.TextContent.Contains("Airbag crash data")));
        // Answers the dialog with the given name, then clicks the button whose text is exactly
        // "Load " plus the type.
        void Load(string type, string name)
        {
            picked.Next = (name, new byte[] { 1, 2, 3 });
            Act.Click(cut, () => cut.FindAll("button").Single(b => b.TextContent == "Load " + type));
        }
        // Loaded one after the other; both must stay listed, so a second load keeps the earlier
        // file of another type.
        Load("EEPROM 2", "second.bin");
        Load("EEPROM", "first.bin");

        Assert.Contains("[EEPROM 2] second.bin", cut.Markup);
        Assert.Contains("[EEPROM] first.bin", cut.Markup);
    }

    [Fact]
    public async Task ServiceItemShowsUploadsCommentsAndDownloads()
    {
        ServerLogin.LogIn(Services, "jan", "jan123");
        var cut = Render<ServiceItem>(p => p.Add(x => x.Id, 1));
        cut.WaitForAssertion(() => Assert.Contains("EGR is off", cut.Find(".commentsContainer").TextContent));
        Assert.Contains("EGR removal", cut.Markup);
        Assert.Contains("[FLASH] octavia_ori.bin", cut.Markup);

        // Arbitrary bytes, a zero byte among them, to check that the download returns exactly what
        // was uploaded.
        var content = new byte[] { 0xDE, 0xAD, 0xBE, 0xEF, 0x00, 0x42 };
        picked.Next = ("extra.bin", content);
        Act.Click(cut, () => cut.FindAll("button").Single(b => b.TextContent.Contains("Upload Additional File")));
        Assert.Contains("File \"[Additional] extra.bin\" will be uploaded.", cut.Find(".confirmationDialog").TextContent);
        // The upload is sent only after the dialog's primary button confirms it.
        Act.Click(cut, () => cut.Find(".confirmationDialog .primaryButton"));
        cut.WaitForAssertion(() => Assert.Contains("[Additional] extra.bin", cut.Find(".serviceItemInfo").TextContent));

        var link = cut.FindAll("a.primaryButton").Single(a => a.TextContent.Contains("extra.bin")).GetAttribute("href");
        using var http = new HttpClient();
        // The link's href is fetched from outside the page and must return the uploaded bytes
        // unchanged.
        Assert.Equal(content, await http.GetByteArrayAsync(link));

        var comments = cut.FindAll(".comment").Count;
        Act.Submit(cut, () => cut.Find("form.commentInput"));   // empty: not sent (the server would refuse it)
        Assert.Equal(comments, cut.FindAll(".comment").Count);

        Act.Change(cut, () => cut.Find("form.commentInput input"), "Thanks, the car runs fine.");
        Act.Submit(cut, () => cut.Find("form.commentInput"));
        // A non-empty comment is sent and the list grows by exactly one, with the new text last.
        cut.WaitForAssertion(() => Assert.Equal(comments + 1, cut.FindAll(".comment").Count));
        Assert.Contains("Thanks, the car runs fine.", cut.FindAll(".comment").Last().TextContent);
    }
}
