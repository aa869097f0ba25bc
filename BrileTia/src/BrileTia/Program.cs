using Avalonia;
using Avalonia.WebView.Desktop;
using System;

namespace BrileTia
{
    class Program
    {
        // Initialization code. Don't use any Avalonia, third-party APIs or any
        // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
        // yet and stuff might break.
        [STAThread]
        public static void Main(string[] args) => BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);

        // Avalonia configuration, don't remove; also used by visual designer.
        public static AppBuilder BuildAvaloniaApp()
#pragma warning disable CA1416
            => AppBuilder.Configure<App1>()
                .UsePlatformDetect()
                .UseDesktopWebView()
                .LogToTrace();
#pragma warning restore CA1416
    }
}
