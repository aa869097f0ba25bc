using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BrileTia.Tests;

/// <summary>Starts the maker's server stand-in (stubs/Server) once, in this process, on a free 127.0.0.1 port.</summary>
public static class ServerStandIn
{
    private static readonly Lazy<string> url = new(() =>
    {
        // Port 0 lets the OS choose a free loopback port. The listener is stopped at once so that
        // the server can bind that same number.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var address = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        var entry = typeof(ServerStub.Store).Assembly.EntryPoint;
        new Thread(() => entry.Invoke(null, new object[] { new[] { "--urls", address } })) { IsBackground = true }.Start();
        using var http = new HttpClient();
        // Tries up to 100 times, 100 ms apart, for about 10 seconds. Any HTTP answer, even an
        // error status, counts as started, because only a failed connection throws.
        for (var i = 0; i < 100; i++)
        {
            try { http.GetAsync(address + "/api/brands").Wait(); return address; }
            catch { Thread.Sleep(100); }
        }
        throw new TimeoutException("The server stand-in did not start.");
    });

    public static string Url => url.Value;

    /// <summary>The program's settings, with MainApiUrl pointing at the stand-in.</summary>
    public static IConfiguration Configuration => new ConfigurationBuilder()
        .AddConfiguration(App1.Configuration)
        .AddInMemoryCollection(new Dictionary<string, string> { ["MainApiUrl"] = Url })
        .Build();
}

/// <summary>Logs in at the server stand-in and keeps the session as the login page does.</summary>
public static class ServerLogin
{
    public static ApiService LogIn(IServiceProvider services, string login, string password)
    {
        var api = services.GetRequiredService<ApiService>();
        // DeviceID takes the password and returns a hardware ID and an MD5 value; the login sends
        // the hardware ID as Mac and the lowercased MD5 as the password.
        var device = api.DeviceID(password).Result;
        api.loginUser.Login = login;
        api.loginUser.Mac = device.hardwareID;
        api.loginUser.Password = device.md5.ToLower();
        var session = Task.Run(() => api.getClient().ApiLoginAsync(api.loginUser)).Result;
        // A refused login stops the test, with the server's login info as the message.
        Assert.True(session.Ok, session.LoginInfo);
        api.Session = session;
        api.sessionID = session.SessionID;
        return api;
    }
}
