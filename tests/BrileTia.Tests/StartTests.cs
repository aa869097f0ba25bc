/*
 * Two smoke tests: the root App component, rendered with the program's own settings, shows the
 * login form, and the local API host, started on a free port, answers its routes.
 */
using BrileTia;
using Microsoft.Extensions.Configuration;

namespace BrileTia.Tests;

public class StartTests : BunitContext
{
    [Fact]
    public void RootComponentShowsTheLoginPage()
    {
        Services.AddBrileTia(App1.Configuration, null);
        JSInterop.Mode = JSRuntimeMode.Loose;

        var cut = Render<BrileTia.Shared.App>();

        Assert.NotNull(cut.Find("input[placeholder=Login]"));
        Assert.NotNull(cut.Find("input[type=password]"));
    }

    [Fact]
    public async Task LocalApiRoutesAnswer()
    {
        // Port 0 lets the host pick a free port; the real address is read back from app.Urls.
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["LocalApiUrl"] = "http://127.0.0.1:0" }).Build();
        // await using stops and disposes the host when the test ends.
        await using var app = LocalApiHost.Start(config);
        using var http = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };

        Assert.StartsWith("this is a test call", await http.GetStringAsync("test"));
        var device = await http.GetStringAsync("localapi/getDeviceData?pass=abc");
        // The device data for pass=abc must contain this fixed uppercase hex value.
        Assert.Contains("900150983CD24FB0D6963F7D28E17F72", device);
        Assert.Contains("\"processes\"", await http.GetStringAsync("localapi/getProcesses"));
        Assert.Contains("\"name\"", await http.GetStringAsync("localapi/getProcesses-with-d"));
    }
}
