using TELTATRO.Identity.Client.IdentityCallbacks;
using TELTATRO.Identity.Client.Tenancy;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.Extensions.DependencyInjection;

namespace TELTATRO.Identity.Client.SignInRefusal;

/// <summary>
/// Turns a refusal of sign-in into the branded refusal page. The wiring consumes both authentication
/// events, so the failure funnels set up at sign-in are replaced by the events that carry the same
/// wiring (<see cref="IdentityClientCallbacks.RemoteFailureAdditionalHandler"/>).
/// </summary>
internal static class SignInRefusalRemoteFailureHandler
{
    /// <summary>
    /// Redirects the sign-in refusal to the branded refusal page. The consuming application's
    /// additional <see cref="IdentityClientCallbacks.RemoteFailureAdditionalHandler"/> runs first, so
    /// its own failure handling (an expected PKCE or nonce error, for example) is unchanged, and only
    /// when that handler has not produced a response of its own.
    /// </summary>
    public static async Task OnRemoteFailure(RemoteFailureContext context, IdentityClientCallbacks callbacks)
    {
        // When the options are unregistered or disabled, only the application's handler runs.
        // Nothing is logged or redirected, and the framework's own failure handling proceeds.
        if (context.HttpContext.RequestServices.GetService<SignInRefusalOptions>() is not { IsEnabled: true } options)
        {
            if (callbacks is not null)
            {
                await callbacks.RemoteFailureAdditionalHandler(context);
            }
            return;
        }

        // The failure is logged before the application's handler runs, so it is recorded even when
        // that handler takes over the response.
        SignInFailureLog.Write(context.HttpContext, "OnRemoteFailure", context.Failure);

        if (callbacks is not null)
        {
            await callbacks.RemoteFailureAdditionalHandler(context);
        }
        // A non-null Result means the application's handler already handled or skipped the
        // response. Redirecting now would overwrite its outcome.
        if (context.Result is not null)
        {
            return;
        }

        // Only a tenant that could not be resolved counts as Removed; every other failure is
        // Failed.
        SignInRefusalKind kind = context.Failure is TenantNotResolvedException
            ? SignInRefusalKind.Removed
            : SignInRefusalKind.Failed;
        if (kind is SignInRefusalKind.Removed)
        {
            // The identity token is kept only for Removed, before the redirect, so its cookie goes
            // out on that same response.
            KeepIDTokenForSignOut(context, options);
        }
        context.Response.Redirect(SignInRefusalLocations.Refusal(context.Request, options, kind));
        // Without HandleResponse the framework would continue with its default failure handling
        // after this redirect.
        context.HandleResponse();
    }

    /// <summary>
    /// A failure recorded before the ticket is issued - the authorization-response validation, a
    /// nonce or token exception raised before <see cref="OpenIdConnectHandler.OnRemoteFailure"/> is
    /// consulted - is logged here as well, since that path is not counted among the remote failures
    /// the funnel sees. Never handles the response: the framework still runs
    /// <see cref="OpenIdConnectHandler.OnRemoteFailure"/> afterwards, with this handler's funnel-wide
    /// redirect as its default.
    /// </summary>
    public static Task OnAuthenticationFailed(AuthenticationFailedContext context)
    {
        // This only logs. The response is left to the remote-failure path.
        if (context.HttpContext.RequestServices.GetService<SignInRefusalOptions>() is { IsEnabled: true })
        {
            SignInFailureLog.Write(context.HttpContext, "OnAuthenticationFailed", context.Exception);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// A removed user's identity token is parked where sign-out can still find it, because the
    /// authority refuses the token request's subject before any token exists to keep - and sign-out
    /// needs that token as the end-session request's hint.
    /// </summary>
    private static void KeepIDTokenForSignOut(RemoteFailureContext context, SignInRefusalOptions options)
    {
        // This is the same Items key the sign-out handler sets. With no string stored under it,
        // there is no hint to keep.
        if (context.HttpContext.Items["TELTATRO.Identity.Client.SignInRefusal.IDToken"] is not string idToken)
        {
            return;
        }
        // Best-effort (no failure is user-visible): if this write fails - a closed response, an
        // unserializable value - drop the hint rather than take the redirect to the refusal page down
        // with it. A stale chunk left behind by a failed write is bounded by the cookie's own lifetime.
        try
        {
            SignInRefusalIDTokenCookie.Write(context.HttpContext, options, idToken);
        }
        catch (Exception cookieErrorCaught)
        {
            // The cookie failure is logged and swallowed, so the redirect to the refusal page
            // still happens.
            SignInFailureLog.Write(context.HttpContext, nameof(KeepIDTokenForSignOut), cookieErrorCaught);
        }
    }
}
