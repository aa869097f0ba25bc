/*
 * Registers the app's services in one extension method, which App1 hands to the web view as its
 * ConfigureServices.
 */
using BrileTia.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BrileTia
{
    public static class ServiceRegistration
    {
        /// <summary>Every service the pages inject; ApiService and the page state live per web-view scope.</summary>
        public static IServiceCollection AddBrileTia(this IServiceCollection services, IConfiguration configuration, windowBrowser window)
        {
            services.AddSingleton(configuration);
            // The lambda returns the one window that was passed in, so every service asking for
            // windowBrowser, such as FileDialogService, gets the main window.
            services.AddSingleton(_ => window);
            // As a singleton, one CryptoService instance is shared by all scopes.
            services.AddSingleton<CryptoService>();
            services.AddScoped<ApiService>();
            services.AddScoped<InformationDialogService>();
            services.AddScoped<LoginMessageService>();
            services.AddScoped<RefreshService>();
            services.AddScoped<AppState>();
            services.AddScoped<SerialSelectorService>();
            services.AddScoped<HexEditorService>();
            services.AddScoped<SterownikiContainer>();
            services.AddScoped<SterownikiService>();
            services.AddScoped<FileDialogService>();
            services.AddLogging();
            return services;
        }
    }
}
