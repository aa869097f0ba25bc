/*
 * Starts an ASP.NET Core web host on the LocalApiUrl setting that serves the controllers from
 * LocalsController's assembly. It blocks until the host has started, so start-up errors surface in
 * the caller.
 */
using BrileTia.Controllers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BrileTia
{
    /// <summary>Hosts the LocalsController routes on the address the settings give (127.0.0.1).</summary>
    public static class LocalApiHost
    {
        public static WebApplication Start(IConfiguration configuration)
        {
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls(configuration["LocalApiUrl"]);
            builder.Services.AddControllers().AddApplicationPart(typeof(LocalsController).Assembly);
            var app = builder.Build();
            app.MapControllers();
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }
    }
}
