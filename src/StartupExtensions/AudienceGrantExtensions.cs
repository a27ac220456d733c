using TELTATRO.Common.Logging;
using TELTATRO.Identity.Client.Admin;
using TELTATRO.Identity.Client.AudienceGrant;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Http;

namespace TELTATRO.Identity.Client.StartupExtensions;

/// <summary>
/// Audience-grant wiring: <see cref="MapB3AudienceGrantEndpoint"/> maps the server-to-server
/// endpoint on the identity app, and <see cref="AddB3AudienceGrantClient"/> registers the typed
/// client that calls it.
///
/// <para>Registration order (Program.cs): <c>builder.Services.AddB3IdentityAdmin(...)</c> first,
/// then <c>AddB3AudienceGrantClient(...)</c>. The client registration fails fast when no
/// <see cref="IIdentityUserCommands"/> has been registered yet.
/// </para>
/// </summary>
/// <remarks>
/// The endpoint maps anti-forgery off (<c>DisableAntiforgery</c>): it is a service-to-service
/// call carrying a JSON body, so no anti-forgery token can be sent. Access is controlled by the
/// authorization policy passed to <see cref="MapB3AudienceGrantEndpoint"/>.
/// </remarks>
public static class AudienceGrantExtensions
{
    /// <summary>The HTTP client name <see cref="GrantServiceAudienceUserCommands"/> is resolved by.</summary>
    public const string GrantClientName = "B3AudienceGrant";

    /// <summary>
    /// Maps <c>POST /api/identity/audience-grants</c>, which grants an audience role to the user
    /// named in the request body.
    ///
    /// <para>
    /// <paramref name="policyName"/> is the authorization policy the endpoint requires.
    /// </para>
    ///
    /// <para>
    /// <paramref name="resolveTarget"/> maps the request to the grant the caller may make, or
    /// <see langword="null"/> when it may make none; a null target is answered with 403.
    /// A request without a valid user id is answered with 400.
    /// </para>
    /// </summary>
    public static RouteHandlerBuilder MapB3AudienceGrantEndpoint(
        this IEndpointRouteBuilder endpoints,
        string policyName,
        Func<HttpContext, AudienceGrantTarget?> resolveTarget)
    {
        ArgumentNullException.ThrowIfNull(endpoints);
        ArgumentException.ThrowIfNullOrWhiteSpace(policyName);
        ArgumentNullException.ThrowIfNull(resolveTarget);

        return endpoints.MapPost("/api/identity/audience-grants", async (
                HttpContext context,
                [FromBody] AudienceGrantRequest? request,
                [FromServices] IIdentityAudienceUserCommands commands) =>
            {
                // Bodies that are missing or whose user id does not parse end with 400 before
                // resolveTarget runs, so the resolver only sees well-formed requests.
                if (request is null || !Guid.TryParse(request.UserID, out var userId))
                    return Results.BadRequest();

                var target = resolveTarget(context);
                // Authorization has already passed by this point, so a null target means an
                // authorized caller asked for a grant it may not make.
                if (target is null)
                    return Results.StatusCode(StatusCodes.Status403Forbidden);

                // The id is passed in the "D" format, so input such as "{0A1B...}" arrives as
                // lowercase hyphenated text without braces.
                return Results.Ok(new AudienceGrantResponse(
                    await commands.GrantAudience(userId.ToString(), target.AudienceRoleName, target.TenantCode)));
            })
            .RequireAuthorization(policyName)
            .DisableAntiforgery();
    }

    /// <summary>
    /// Registers the typed client for <see cref="IIdentityAudienceUserCommands"/>, replacing any
    /// existing registration of that service.
    ///
    /// <para>
    /// Place this after <c>AddB3IdentityAdmin</c> (Program.cs). The options are validated first:
    /// the base address must be absolute, the caller key and its header name must be filled in,
    /// and the timeout must be positive.
    /// </para>
    /// </summary>
    public static IHttpClientBuilder AddB3AudienceGrantClient(
        this IServiceCollection services,
        AudienceGrantClientOptions options)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(options);

        Validate(options);

        // Only the registration list is checked, so AddB3IdentityAdmin must already have run when
        // this is called.
        if (!services.Any(d => d.ServiceType == typeof(IIdentityUserCommands)))
        {
            throw new InvalidOperationException(
                "AddB3AudienceGrantClient needs IIdentityUserCommands: call AddB3IdentityAdmin first.");
        }

        var baseAddress = WithTrailingSlash(options.BaseAddress);

        var clientBuilder = services.AddHttpClient(GrantClientName, client =>
        {
            client.BaseAddress = baseAddress;
            client.Timeout = options.Timeout;
            // Every request from this named client carries the caller key.
            client.DefaultRequestHeaders.Add(options.CallerKeyHeaderName, options.CallerKey);
        });

        // Removing first leaves this as the only registration, so no earlier implementation is
        // also returned when all registrations are resolved.
        services.RemoveAll<IIdentityAudienceUserCommands>();
        // The factory pools message handlers, so creating a client for each scope does not create
        // a new handler each time.
        services.AddScoped<IIdentityAudienceUserCommands>(sp =>
            new GrantServiceAudienceUserCommands(
                sp.GetRequiredService<IIdentityUserCommands>(),
                sp.GetRequiredService<IIdentityUserQueries>(),
                sp.GetRequiredService<IHttpClientFactory>().CreateClient(GrantClientName),
                sp.GetRequiredService<IErrorLogger>()));

        return clientBuilder;
    }

    private static void Validate(AudienceGrantClientOptions options)
    {
        if (!options.BaseAddress.IsAbsoluteUri)
        {
            throw new ArgumentException(
                "AudienceGrant BaseAddress must be an absolute address.", nameof(options));
        }

        if (string.IsNullOrWhiteSpace(options.CallerKey))
            throw new ArgumentException("AudienceGrant CallerKey is empty.", nameof(options));

        if (string.IsNullOrWhiteSpace(options.CallerKeyHeaderName))
            throw new ArgumentException("AudienceGrant CallerKeyHeaderName is empty.", nameof(options));

        // Timeout.InfiniteTimeSpan is -1 ms, so an infinite timeout is rejected here along with
        // zero.
        if (options.Timeout <= TimeSpan.Zero)
            throw new ArgumentException("AudienceGrant Timeout must be positive.", nameof(options));
    }

    private static Uri WithTrailingSlash(Uri address) =>
        address.AbsolutePath.EndsWith('/')
            ? address
            : new Uri(address.AbsoluteUri + '/');
}
