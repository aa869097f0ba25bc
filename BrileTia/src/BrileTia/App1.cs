/*
 * Starts the desktop app. Configuration comes from appsettings.json beside the executable, with
 * environment variables prefixed BRILETIA_ added afterwards so they override matching keys. At
 * start-up the app copies server URLs into static settings, then picks the device-id source for
 * the running OS and warms it up. For a desktop lifetime it builds the main window around a Blazor
 * web view, starts the local API host and starts the web view.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using Avalonia.WebView.Desktop;
using Microsoft.Extensions.Configuration;

namespace BrileTia
{
    public class App1 : Application
    {
        /// <summary>
        /// optional is false, so a missing appsettings.json throws when this property is first
        /// used. The prefix is stripped from variable names, so BRILETIA_WebViewUrl sets
        /// WebViewUrl.
        /// </summary>
        public static IConfiguration Configuration { get; } = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false)
            .AddEnvironmentVariables("BRILETIA_")
            .Build();

        public override void Initialize()
        {
            Styles.Add(new FluentTheme());
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // Each setting replaces the current value only when the key is present, so absent keys
            // keep the defaults.
            N.BrileTiaBox.UpdateServerUrl = Configuration["DeviceUpdatesUrl"] ?? N.BrileTiaBox.UpdateServerUrl;
            N.C.VinServiceUrl = Configuration["VinServiceUrl"] ?? N.C.VinServiceUrl;
            // the device id source of the running OS; elsewhere the provider keeps its host-name fallback
            if (OperatingSystem.IsWindows()) WelriFen.HardwareIdProvider.ConfigureDefault(WelriFen.WindowsHardwareSource.CreateProbes);
            else if (OperatingSystem.IsMacOS()) WelriFen.HardwareIdProvider.ConfigureDefault(WelriFen.MacOsHardwareSource.CreateProbes);
            WelriFen.HardwareIdProvider.Default.WarmUp();
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                var window = new windowBrowser();
                var webView = new BlazorWebView
                {
                    RootComponent = typeof(BrileTia.Shared.App),
                    Url = Configuration["WebViewUrl"],
                    ConfigureServices = services => services.AddBrileTia(Configuration, window),
                };
                windowBrowser.webV = webView;
                window.SetMainGridElement(webView);
                desktop.MainWindow = window;
                LocalApiHost.Start(Configuration);
                _ = webView.StartAsync();
            }
            base.OnFrameworkInitializationCompleted();
        }
    }
}
