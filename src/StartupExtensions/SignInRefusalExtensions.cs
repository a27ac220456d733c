/*
 * Startup wiring for the sign-in refusal feature: registers the options and antiforgery, adds the
 * audience gate middleware, and maps the refusal page and sign-out endpoints. The options are
 * validated only when enabled but always registered, so the middleware and handlers can read
 * IsEnabled and pass through when it is false.
 */
using TELTATRO.Identity.Client.SignInRefusal;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace TELTATRO.Identity.Client.StartupExtensions;

public static class SignInRefusalExtensions
{
    public static IServiceCollection AddB3SignInRefusal(this IServiceCollection services,
        SignInRefusalOptions options)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(options);

        if (options.IsEnabled)
        {
            Validate(options);
        }

        services.AddSingleton(options);

        if (options.IsEnabled)
        {
            services.AddAntiforgery();
        }

        return services;
    }

    public static IApplicationBuilder UseB3AudienceGate(this IApplicationBuilder app)
    {
        // The middleware reads context.User and the selected endpoint, so it belongs after routing
        // and authentication.
        return app.UseMiddleware<AudienceGateMiddleware>();
    }

    public static IEndpointRouteBuilder MapB3SignInRefusal(this IEndpointRouteBuilder endpoints)
    {
        SignInRefusalOptions? options = endpoints.ServiceProvider.GetService<SignInRefusalOptions>();

        if (options is null || !options.IsEnabled)
        {
            return endpoints;
        }

        RequestDelegate showPage = SignInRefusalPageHandler.HandleAsync;
        RequestDelegate signOut = SignInRefusalSignOutHandler.HandleAsync;

        // AllowAnonymous lets users without access reach these endpoints and also makes
        // AudienceGateMiddleware treat them as never gated.
        endpoints.MapGet(options.Path, showPage).AllowAnonymous();
        endpoints.MapPost(options.SignOutPath, signOut).AllowAnonymous().DisableAntiforgery();

        return endpoints;
    }

    private static void Validate(SignInRefusalOptions options)
    {
        foreach (SignInRefusalAudienceLink link in options.OtherAudiences)
        {
            // An http address or a relative one such as /portal fails and stops startup with an
            // ArgumentException.
            bool isHttpsAddress = Uri.TryCreate(link.PortalURL, UriKind.Absolute, out Uri? address)
                && address.Scheme == Uri.UriSchemeHttps;

            if (!isHttpsAddress)
            {
                throw new ArgumentException(
                    $"SignInRefusal OtherAudiences PortalURL for role '{link.Role}' must be an absolute https address.",
                    nameof(options));
            }
        }

        RequireLocalPath(options.Path, nameof(options.Path));
        RequireLocalPath(options.SignOutPath, nameof(options.SignOutPath));
        RequireLocalPath(options.SignedOutRedirectPath, nameof(options.SignedOutRedirectPath));
    }

    private static void RequireLocalPath(string path, string name)
    {
        // Rejects anything not starting with a slash, and paths starting with // or /\ that
        // browsers read as a reference to another host; /sign-in-refused passes and //host/x
        // fails.
        bool isLocalPath = path.StartsWith('/')
            && !path.StartsWith("//", StringComparison.Ordinal)
            && !path.StartsWith("/\\", StringComparison.Ordinal);

        if (!isLocalPath)
        {
            throw new ArgumentException(
                $"SignInRefusal {name} must be a local path starting with a single '/'.",
                "options");
        }
    }
}
