/*
 * Turns away signed-in users who lack the configured audience role, and turns sign-in failures
 * that mean the identity provider cannot be reached into a refusal page. Each request is checked
 * first: exempt endpoints and paths and unauthenticated users go on, while authenticated users
 * failing AudienceRule are redirected or given 403. The rest of the pipeline then runs inside an
 * exception filter that redirects provider-unavailable failures to the refusal page with
 * kind=unavailable. Missing or disabled options make it a plain pass-through.
 */
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace TELTATRO.Identity.Client.SignInRefusal;

public sealed class AudienceGateMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context)
    {
        SignInRefusalOptions? options = context.RequestServices.GetService<SignInRefusalOptions>();

        if (options is null || !options.IsEnabled)
        {
            await next(context);
            return;
        }

        // Reads context.User, so authentication must run earlier in the pipeline or every user
        // looks unauthenticated and passes; IsNeverGated is checked first so exempt paths are
        // never refused.
        if (!IsNeverGated(context, options)
            && (context.User.Identity?.IsAuthenticated ?? false)
            && !AudienceRule.Admits(context.User, options))
        {
            Refuse(context, options);
            return;
        }

        try
        {
            await next(context);
        }
        catch (Exception exception) when (IsSignInUnavailable(context, exception))
        {
            context.Response.Redirect(
                SignInRefusalLocations.Refusal(context.Request, options, SignInRefusalKind.Unavailable));
        }
    }

    private static bool IsSignInUnavailable(HttpContext context, Exception exception)
    {
        if (IdentityProviderUnreachable.Matches(exception))
        {
            return true;
        }

        // A plain network error counts only when context.Items holds the SignInRedirectStarted
        // key; without it an HttpRequestException from application code propagates unchanged.
        return context.Items.ContainsKey("TELTATRO.Identity.Client.SignInRefusal.SignInRedirectStarted")
            && IsNetworkFailure(exception);
    }

    private static bool IsNetworkFailure(Exception exception)
    {
        // A TaskCanceledException matches only when it wraps a TimeoutException, so ordinary
        // cancellations are not treated as an unavailable provider.
        return exception is HttpRequestException
            or System.Net.Sockets.SocketException
            or TaskCanceledException { InnerException: TimeoutException };
    }

    private static void Refuse(HttpContext context, SignInRefusalOptions options)
    {
        if (IsHtmlGet(context.Request))
        {
            context.Response.Redirect(
                SignInRefusalLocations.Refusal(context.Request, options, SignInRefusalKind.Audience));
            return;
        }

        context.Response.StatusCode = StatusCodes.Status403Forbidden;
    }

    private static bool IsHtmlGet(HttpRequest request)
    {
        return HttpMethods.IsGet(request.Method)
            && request.Headers.Accept.Any(value => value?.Contains("text/html", StringComparison.OrdinalIgnoreCase) ?? false);
    }

    private static bool IsNeverGated(HttpContext context, SignInRefusalOptions options)
    {
        if (context.GetEndpoint()?.Metadata.GetMetadata<Microsoft.AspNetCore.Authorization.IAllowAnonymous>() is not null)
        {
            return true;
        }

        var request = context.Request;

        if (request.Path.StartsWithSegments(options.Path) || request.Path.StartsWithSegments(options.SignOutPath))
        {
            return true;
        }

        OpenIdConnectOptions? oidc = context.RequestServices
            .GetService<IOptionsMonitor<OpenIdConnectOptions>>()?
            .Get(OpenIdConnectDefaults.AuthenticationScheme);

        // The OpenID Connect default callback paths are used when those options are not
        // registered, so the sign-in round trip itself is never refused.
        return request.Path.StartsWithSegments(oidc?.CallbackPath ?? new PathString("/signin-oidc"))
            || request.Path.StartsWithSegments(oidc?.SignedOutCallbackPath ?? new PathString("/signout-callback-oidc"))
            || request.Path.StartsWithSegments(oidc?.RemoteSignOutPath ?? new PathString("/signout-oidc"));
    }
}
