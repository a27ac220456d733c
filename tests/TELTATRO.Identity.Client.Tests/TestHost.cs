/*
 * Builds and starts a WebApplication whose services and pipeline come from the caller, and returns
 * it with the address it actually bound.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TELTATRO.Identity.Client.Tests;

/// <summary>A caller's app on a free loopback port.</summary>
public static class TestHost
{
    public static async Task<(WebApplication App, string BaseURL)> Start(Action<IServiceCollection> services, Action<WebApplication> pipeline)
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the operating system pick a free port. The real address is only known after
        // StartAsync, which is why app.Urls is read last.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        services(builder.Services);
        var app = builder.Build();
        pipeline(app);
        await app.StartAsync();
        return (app, app.Urls.First());
    }
}
