// Stand-in for Avalonia.WebView.Desktop, the Blazor web view host, which no package registry serves.
// Instead of an embedded browser it runs the program's root component as Blazor Server on 127.0.0.1,
// serves the program's host page and static files, and shows that address in the window so that any
// browser can open the pages.
using Avalonia;
using Avalonia.Controls;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace Avalonia.WebView.Desktop
{
    public static class AppBuilderDesktopExtensions
    {
        /// <summary>The real package wires up the platform's browser engine here; the stand-in needs none.</summary>
        public static AppBuilder UseDesktopWebView(this AppBuilder builder) => builder;
    }

    public class BlazorWebView : ContentControl
    {
        /// <summary>Path of the host page, relative to the program's folder.</summary>
        public string HostPage { get; set; } = "wwwroot/index.html";
        public Type RootComponent { get; set; }
        /// <summary>Selector-free identifier the host page uses to add the root component.</summary>
        public string RootComponentId { get; set; } = "app";
        public Action<IServiceCollection> ConfigureServices { get; set; }
        public string Url { get; set; } = "http://127.0.0.1:5100";
        public WebApplication Host { get; private set; }

        public async Task StartAsync()
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                ContentRootPath = AppContext.BaseDirectory,
                ApplicationName = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name,
            });
            // The program's wwwroot and the framework's _framework/blazor.server.js, as the build lists them.
            builder.WebHost.UseStaticWebAssets();
            builder.Services.AddRazorComponents();
            builder.Services.AddServerSideBlazor(o => o.RootComponents.RegisterForJavaScript(RootComponent, RootComponentId));
            ConfigureServices?.Invoke(builder.Services);
            var app = builder.Build();
            app.Urls.Add(Url);
            app.UseStaticFiles();
            app.MapBlazorHub();
            app.MapFallbackToFile(Path.GetFileName(HostPage));
            await app.StartAsync();
            Host = app;
            Content = new TextBlock { Text = $"The pages run at {Url}/ : open it in a browser.", Margin = new Thickness(20) };
        }
    }
}
