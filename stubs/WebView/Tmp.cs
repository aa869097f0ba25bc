namespace Avalonia.WebView.Desktop { public static class X { public static Avalonia.AppBuilder UseDesktopWebView(this Avalonia.AppBuilder b) => b; } }
