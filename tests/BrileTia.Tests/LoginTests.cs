/*
 * Drives the login page, the background watchdog, the survey dialog and the settings page against
 * the server configured by ServerStandIn. LogIn signs in through the page itself: it waits for the
 * survey or the info message, answers the survey when one comes, then waits for navigation to
 * /MainMenu. The page and ApiService work asynchronously, so the tests start submits without
 * awaiting them and poll with WaitForAssertion or Eventually, each bounded by the same ten-second
 * Wait. The tests that change account data (e-mail, password) set it back at the end, so later
 * tests can still log in with the seeded credentials. Dispose stops the watchdog loop of each
 * test's ApiService.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json;
using BrileTia;
using BrileTia.Pages.login;
using BrileTia.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using LoginPage = BrileTia.Pages.login.Index;
using SettingsPage = BrileTia.Pages.settings.SettingsPage;

namespace BrileTia.Tests;

/// <summary>The session (SessionIDCache), login.data and the seeded jan account are shared: these tests run alone.</summary>
[CollectionDefinition(nameof(LoginTests), DisableParallelization = true)]
public class LoginCollection { }

/// <summary>Login, the watchdog, the survey and /settings against the server stand-in.</summary>
[Collection(nameof(LoginTests))]
public class LoginTests : BunitContext
{
    /// <summary>
    /// The upper bound of every wait in this class.
    /// </summary>
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    public LoginTests()
    {
        Services.AddBrileTia(ServerStandIn.Configuration, null);
        JSInterop.Mode = JSRuntimeMode.Loose;
    }

    /// <summary>
    /// Both come from this test's service container, the same one the rendered pages resolve from.
    /// </summary>
    ApiService Api => Services.GetRequiredService<ApiService>();
    NavigationManager Nav => Services.GetRequiredService<NavigationManager>();

    // the watchdog of this scope would otherwise keep running after the test
    protected override void Dispose(bool disposing)
    {
        if (disposing) Api.doTimer = false;
        base.Dispose(disposing);
    }

    static void Eventually(Func<bool> condition)
    {
        // Polls every 100 ms until the condition holds or Wait runs out, then asserts once more so
        // that a timeout fails the test.
        var sw = Stopwatch.StartNew();
        while (!condition() && sw.Elapsed < Wait) Thread.Sleep(100);
        Assert.True(condition());
    }

    static void Fill(IRenderedComponent<LoginPage> cut, string user, string password)
    {
        cut.Find("input[name=login]").Input(user);
        cut.Find("input[type=password]").Input(password);
    }

    /// <summary>Answers every shown question (first option, 4 stars) and sends the survey.</summary>
    static void AnswerSurvey(IRenderedComponent<LoginPage> cut)
    {
        // Index 3 is the fourth star. The ratingText appears once the click has been handled.
        Act.Click(cut, () => cut.FindAll(".questionRating span.rating")[3]);   // the login page re-renders once its interface check ends
        cut.WaitForAssertion(() => Assert.NotEmpty(cut.Find(".ratingText").TextContent), Wait);
        Act.Click(cut, () => cut.FindAll("input.radio")[0]);
        cut.WaitForAssertion(() => Assert.True(cut.FindAll("input.radio")[0].HasAttribute("checked")), Wait);
        Act.Click(cut, () => cut.FindAll("div.questionCheckbox")[0]);
        cut.WaitForAssertion(() => Assert.False(cut.Find(".surveyActions button").HasAttribute("disabled")), Wait);
        // Fired on the renderer and not awaited, because sending leads to further async work that
        // the caller waits for through the markup.
        _ = cut.InvokeAsync(() => cut.Find(".surveyActions button").ClickAsync(new()));
    }

    /// <summary>Logs in through the page as the user does, answering the survey if the server has one, and closes the info message.</summary>
    IRenderedComponent<LoginPage> LogIn(string user = "jan", string password = "jan123")
    {
        Nav.NavigateTo("/login");
        var cut = Render<LoginPage>();
        Fill(cut, user, password);
        // Not awaited: the submit keeps running while the test waits on the markup.
        _ = cut.Find("form").SubmitAsync();
        cut.WaitForAssertion(() => Assert.True(cut.FindAll(".surveyDialog, .infoMessage").Count > 0), Wait);
        // The survey appears only when the server has one for this user.
        if (cut.FindAll(".surveyDialog").Count > 0) AnswerSurvey(cut);
        cut.WaitForAssertion(() => cut.Find(".infoMessage .XButton"), Wait);
        // Closing the info message is what leads to the navigation awaited next.
        Act.Click(cut, () => cut.Find(".infoMessage .XButton"));
        Eventually(() => Nav.Uri.EndsWith("/MainMenu"));
        return cut;
    }

    [Fact]
    public void LoginLandsOnMainMenu()
    {
        // Deleted first, so the saved file is known to come from this login.
        File.Delete("login.data");
        LogIn();

        Assert.Equal("jan", Api.Session.User.Login);
        Assert.Equal(Api.Session.SessionID, Api.sessionID);
        Assert.True(Api.doTimer);
        // login.data holds the encrypted JSON of the login form. Decrypted and read as MyLogin, it
        // carries the password.
        var saved = Encoding.UTF8.GetString(Services.GetRequiredService<CryptoService>().Decrypt(File.ReadAllBytes("login.data")));
        Assert.Equal("jan123", JsonSerializer.Deserialize<LoginPage.MyLogin>(saved).Password);
        // The password must not be written to localStorage in any JS call.
        Assert.DoesNotContain(JSInterop.Invocations, i => i.Identifier == "localStorage.setItem" && i.Arguments.Contains("jan123"));
        // InterfaceAvailable becomes true after the interface check that follows the login.
        Eventually(() => Services.GetRequiredService<AppState>().InterfaceAvailable);
    }

    [Fact]
    public void LoginWithTheServerUnreachableShowsTheErrorAndClearsLoading()
    {
        // A separate context with its own services, so the URL override applies only to this test.
        using var offline = new BunitContext();
        // Keeps the ServerStandIn settings and replaces only MainApiUrl with one the client cannot
        // reach.
        offline.Services.AddBrileTia(new ConfigurationBuilder().AddConfiguration(ServerStandIn.Configuration)
            .AddInMemoryCollection(new Dictionary<string, string> { ["MainApiUrl"] = "http://127.0.0.1:1" }).Build(), null);
        offline.JSInterop.Mode = JSRuntimeMode.Loose;
        var cut = offline.Render<LoginPage>();
        Fill(cut, "jan", "jan123");
        _ = cut.Find("form").SubmitAsync();

        cut.WaitForAssertion(() => Assert.NotEmpty(cut.Find(".confirmationDialog .infoText").TextContent), Wait);
        // After the failure, the loading text is gone and the password field is empty.
        Assert.DoesNotContain("Loading...", cut.Markup);
        Assert.Equal("", cut.Find("input[type=password]").GetAttribute("value") ?? "");
    }

    [Fact]
    public void WrongPasswordShowsTheServersMessage()
    {
        // Renders without LogIn, so the wrong password is the first login attempt on this page.
        var cut = Render<LoginPage>();
        Fill(cut, "jan", "wrong99");
        _ = cut.Find("form").SubmitAsync();

        cut.WaitForAssertion(() => Assert.Equal("Wrong login or password.", cut.Find(".confirmationDialog .infoText").TextContent), Wait);
        Assert.False(Nav.Uri.EndsWith("/MainMenu"));
        Assert.Equal("", cut.Find("input[type=password]").GetAttribute("value") ?? "");
    }

    [Fact]
    public void LoginButtonNeedsBothFieldsAndTheLegalTick()
    {
        File.Delete("login.data");
        var cut = Render<LoginPage>();
        bool Disabled() => cut.Find("button.primaryButton").HasAttribute("disabled");

        Assert.True(Disabled());
        cut.Find("input[name=login]").Input("jan");
        Assert.True(Disabled());
        // A password of only spaces still keeps the button disabled.
        cut.Find("input[type=password]").Input("   ");
        Assert.True(Disabled());
        cut.Find("input[type=password]").Input("jan123");
        Assert.False(Disabled());
        // The legal box starts ticked; unticking it disables the button again.
        cut.Find("#legal").Change(false);
        Assert.True(Disabled());
    }

    [Fact]
    public void SavedCredentialsFillTheFormOnTheNextStart()
    {
        File.Delete("login.data");
        LogIn();

        // A new context reads the login.data written by the first login, as a restart would.
        using var next = new BunitContext();
        next.Services.AddBrileTia(ServerStandIn.Configuration, null);
        next.JSInterop.Mode = JSRuntimeMode.Loose;
        var cut = next.Render<LoginPage>();
        cut.WaitForAssertion(() => Assert.Equal("jan123", cut.Find("input[type=password]").GetAttribute("value")));
        Assert.Equal("jan", cut.Find("input[name=login]").GetAttribute("value"));
    }

    [Fact]
    public void WatchdogSendsToLoginWhenALockedProcessRuns()
    {
        LogIn();
        // "rustdesk" is on the server's locked list only, not on the program's built-in one
        var dir = Directory.CreateTempSubdirectory();
        var exe = Path.Combine(dir.FullName, "rustdesk");
        File.Copy("/bin/sleep", exe);
        using var locked = Process.Start(exe, "30");
        try
        {
            var messages = Services.GetRequiredService<LoginMessageService>();
            Eventually(() => Nav.Uri.EndsWith("/login"));
            Assert.True(messages.HasMessage);
            Assert.Contains("Remote Desktop", messages.Message.Value);
            // The watchdog has stopped its own loop after sending the user to login.
            Assert.False(Api.doTimer);
        }
        finally
        {
            // Runs even when an assertion fails, so the process and the temporary folder never
            // outlive the test.
            locked.Kill();
            dir.Delete(true);
        }
    }

    [Fact]
    public void WatchdogSendsToLoginAfterInactivity()
    {
        LogIn();
        Api.RefreshActivity(0);   // a page's timeout of 0 minutes: the next check finds the user inactive

        Eventually(() => Nav.Uri.EndsWith("/login"));
        Assert.False(Api.doTimer);
    }

    [Fact]
    public async Task SurveyLoadsInTheChosenLanguageAndSubmits()
    {
        var cut = Render<LoginPage>();
        Fill(cut, "demo", "demo");   // nobody else answers the demo user's survey
        _ = cut.Find("form").SubmitAsync();
        cut.WaitForAssertion(() => Assert.Contains("How satisfied are you with BrileTia?", cut.Find(".surveyDialog").TextContent), Wait);

        // Clicking the language selector reloads the survey in Polish.
        Act.Click(cut, () => cut.Find(".languageSelect"));
        cut.WaitForAssertion(() => Assert.Contains("Jak oceniasz BrileTia?", cut.Find(".surveyDialog").TextContent), Wait);
        Assert.DoesNotContain("How satisfied", cut.Find(".surveyDialog").TextContent);
        // The send button stays disabled until the questions are answered.
        Assert.True(cut.Find(".surveyActions button").HasAttribute("disabled"));
        AnswerSurvey(cut);

        cut.WaitForAssertion(() => cut.Find(".infoMessage"), Wait);
        Assert.Empty(cut.FindAll(".surveyDialog"));
        // The server returns no survey for this user once the answers have been sent.
        Assert.Null((await Api.getClient().ApiSurveysForUserAsync("pl", Api.sessionID)).Survey);   // the server took the answers
    }

    [Fact]
    public void SurveyOtherTextWithCommasStaysOneAnswer()
    {
        var survey = new SurveyDialog().SurveyForUser;   // the program's SurveyForUser (the server stand-in has one of the same name)
        // PopulateObject fills the existing object from the JSON. The one checkbox text question
        // has id 3, which gives the other-input the id 3other.
        Newtonsoft.Json.JsonConvert.PopulateObject("""
            { "survey": { "id": 1, "headerText": [], "footerText": [] },
              "questions": [ { "id": 3, "language": "en", "questionType": "checkbox text", "questionText": "Which functions do you use?", "options": [ "Calculators", "Hex editor" ] } ] }
            """, survey);
        var cut = Render<SurveyDialog>(p => p.Add(x => x.SurveyForUser, survey));
        Act.Click(cut, () => cut.Find("input[id='3other']"));
        cut.Find("input.otherCheckbox").Input("a,b");
        // The second input extends text that already contains a comma. The button stays enabled,
        // so the whole text counts as one answer.
        cut.Find("input.otherCheckbox").Input("a,bc");
        Assert.False(cut.Find(".surveyActions button").HasAttribute("disabled"));

        Act.Click(cut, () => cut.Find("input[id='3other']"));   // "other" unticked: nothing is chosen
        Assert.Empty(cut.FindAll("input.otherCheckbox"));
        Assert.True(cut.Find(".surveyActions button").HasAttribute("disabled"));
    }

    [Fact]
    public void IndexPageLetsGoOfTheServiceEventsWhenLeft()
    {
        Render<BrileTia.Pages.Index>();
        // Disposing the rendered components runs the page's disposal.
        DisposeComponentsAsync().Wait();

        // The private fields with the event names hold the subscribed handlers; null means the
        // page detached all of them.
        foreach (var name in new[] { "SignalRMessage", "SignalRTime" })
            Assert.Null(typeof(ApiService).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Api));
    }

    IRenderedComponent<SettingsPage> Settings()
    {
        LogIn();
        var cut = Render<SettingsPage>();
        // The page loads account data asynchronously, so the test waits for the token count to
        // appear.
        cut.WaitForAssertion(() => Assert.Matches("Available tokens\\s*\\d+", cut.Find(".settingsTable").TextContent), Wait);
        Assert.Contains("Jan Kowalski", cut.Markup);
        return cut;
    }

    [Fact]
    public async Task SettingsChangeEmailRefusesAnInvalidAddress()
    {
        var cut = Settings();
        async Task Save(string email)
        {
            // The last edit button opens the e-mail editor. It is clicked only when the editor is
            // not already open, since a refused save leaves it open.
            if (cut.FindAll("input[type=email]").Count == 0) await cut.FindAll("button.editButton")[^1].ClickAsync(new());
            await cut.Find("input[type=email]").ChangeAsync(new ChangeEventArgs { Value = email });
            await cut.Find("button.saveButton").ClickAsync(new());
        }
        async Task Change(string email)
        {
            await Save(email);
            await cut.Find(".confirmationDialog .primaryButton").ClickAsync(new());
            cut.WaitForAssertion(() => Assert.Contains(email, cut.FindAll(".standardEmail")[^1].TextContent), Wait);
        }

        // An address ending in a dot after the domain is refused.
        await Save("jan@warsztat.");
        Assert.Empty(cut.FindAll(".confirmationDialog"));   // refused before the server is asked
        // The editor stays open after the refusal.
        Assert.Single(cut.FindAll("input[type=email]"));

        await Change("jan.k@warsztat.example");
        Assert.DoesNotContain(JSInterop.Invocations, i => i.Identifier == "alert");
        // The server's own session data confirms the change.
        Assert.Equal("jan.k@warsztat.example", (await Api.getClient().ApiSessionAsync(Api.sessionID)).User.Email);
        await Change("jan@warsztat.example");   // the seeded address back
    }

    [Fact]
    public async Task SettingsChangePassword()
    {
        var cut = Settings();
        async Task Change(string password)
        {
            // The first edit button opens the password editor.
            await cut.FindAll("button.editButton")[0].ClickAsync(new());
            await cut.Find("input[type=password]").ChangeAsync(new ChangeEventArgs { Value = password });
            await cut.Find("button.saveButton").ClickAsync(new());
            await cut.Find(".confirmationDialog .primaryButton").ClickAsync(new());
            cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".confirmationDialog")), Wait);
        }

        await Change("abc");   // the server's rule refuses it, and the page shows the server's message
        Assert.Equal("The password needs at least 6 characters, with letters and digits.",
            JSInterop.Invocations.Single(i => i.Identifier == "alert").Arguments[0]);

        await Change("nowe456");
        // Still exactly one alert, so the valid change raised none.
        Assert.Single(JSInterop.Invocations, i => i.Identifier == "alert");
        // Logging in again with the new password proves the server stored it.
        LogIn("jan", "nowe456");
        await Change("jan123");   // the seeded password back
    }
}
