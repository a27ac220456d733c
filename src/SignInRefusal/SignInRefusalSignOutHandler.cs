using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;

namespace TELTATRO.Identity.Client.SignInRefusal;

/// <summary>
/// Handles the refusal page's sign-out: it validates the antiforgery token (a cross-site POST carries
/// none, so it cannot drive a logout), signs out locally clearing the authentication cookies, and then
/// asks the provider's end-session endpoint to sign the user out there too, carrying the identity token
/// and landing on the signed-out page. Where the application has no <c>OpenIdConnect</c> scheme, the
/// user is sent to the signed-out page once the local sign-out is done.
/// </summary>
internal static class SignInRefusalSignOutHandler
{
    /// <summary>
    /// The order matters: validate antiforgery, capture the identity token, delete its cookie, sign
    /// out locally, then sign out at the provider.
    /// </summary>
    public static async Task HandleAsync(HttpContext context)
    {
        IServiceProvider services = context.RequestServices;
        // This throws when the options are not registered, so the endpoint requires the refusal
        // options.
        SignInRefusalOptions options = services.GetRequiredService<SignInRefusalOptions>();

        try
        {
            // Validation comes before any sign-out, so a rejected post leaves the session
            // untouched.
            await services.GetRequiredService<IAntiforgery>().ValidateRequestAsync(context);
        }
        catch (Exception validationErrorCaught) when (validationErrorCaught is AntiforgeryValidationException or InvalidDataException)
        {
            // Only antiforgery and malformed-form failures send the user back to the refusal page,
            // with no kind. Any other exception propagates.
            context.Response.Redirect(SignInRefusalLocations.Refusal(context.Request, options, null));
            return;
        }

        IAuthenticationSchemeProvider schemes = services.GetRequiredService<IAuthenticationSchemeProvider>();

        // This must run before the local sign-out, since the session holding the token is cleared
        // by it.
        await KeepIDTokenForIdentityProvider(context, schemes);

        // The identity token cookie has done its job: the provider hint is now on the request, for the
        // end-session round-trip below, if there is one to ask. It is removed now rather than left to
        // expire - on the redirect-fallback paths below there is no later sign-in to do it.
        SignInRefusalIDTokenCookie.Delete(context, options);

        // With no default sign-out scheme there is no local session to clear, and this step is
        // skipped.
        AuthenticationScheme? signOutScheme = await schemes.GetDefaultSignOutSchemeAsync();
        if (signOutScheme is not null)
        {
            // Signing out of the default sign-out scheme clears the local session.
            await context.SignOutAsync(signOutScheme.Name);
        }

        // When the local configuration has no provider to send the user to - an application using the
        // cookie journey without it - there is no round-trip to ask for, and the
        // local sign-out alone is the whole of the sign-out.
        string signedOutPath = SignInRefusalLocations.Local(context.Request, options.SignedOutRedirectPath);
        // Without an OpenIdConnect scheme there is no end-session request to make.
        if (await schemes.GetSchemeAsync(OpenIdConnectDefaults.AuthenticationScheme) is null)
        {
            context.Response.Redirect(signedOutPath);
            return;
        }

        // Sign out of the cookie scheme has already succeeded, so the session is local and gone; the
        // round-trip to the IdP is best-effort. If it throws, the local sign-out still stands - log the
        // failure and show the refusal page. Only possible when the response has not started.
        try
        {
            // A RedirectUri in the properties below overrides OpenIdConnectOptions.SignedOutRedirectUri
            // and redirects to the signed-out page on end-session response.
            await context.SignOutAsync(OpenIdConnectDefaults.AuthenticationScheme, new AuthenticationProperties { RedirectUri = signedOutPath });
        }
        catch (Exception signOutErrorCaught) when (!context.Response.HasStarted)
        {
            // This is reached only while the response has not started; after that the exception
            // propagates.
            SignInFailureLog.Write(context, "SignOut", signOutErrorCaught);
            context.Response.Redirect(SignInRefusalLocations.Refusal(context.Request, options, SignInRefusalKind.Failed));
        }
    }

    /// <summary>
    /// Copies the identity token onto the request for the end-session round-trip: from the application
    /// session when one is still set - read with the default authenticate scheme - and, failing that,
    /// from the cookie parked when the refusal removed the user and there was no session to carry it.
    /// </summary>
    private static async Task KeepIDTokenForIdentityProvider(HttpContext context, IAuthenticationSchemeProvider schemes)
    {
        // The token is read from the session only when a default authenticate scheme exists;
        // otherwise the code goes straight to the cookie.
        string? idToken = await schemes.GetDefaultAuthenticateSchemeAsync() is null
            ? null
            : await context.GetTokenAsync(OpenIdConnectParameterNames.IdToken);
        // The session's token wins. The cookie is only the fallback for a user removed at sign-in.
        idToken ??= SignInRefusalIDTokenCookie.Read(context);
        if (idToken is not null)
        {
            // This key must match the one the remote-failure handler reads.
            context.Items["TELTATRO.Identity.Client.SignInRefusal.IDToken"] = idToken;
        }
    }
}
