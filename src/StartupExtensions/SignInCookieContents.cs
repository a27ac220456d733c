/*
 * Names what the sign-in cookie keeps. KeepOnlySavedTokens rewrites the stored tokens to those
 * named in SavedTokenNames, matched case-sensitively; for example, access_token, id_token and
 * token_type become access_token and id_token.
 */
using Microsoft.AspNetCore.Authentication;

namespace TELTATRO.Identity.Client.StartupExtensions;

internal static class SignInCookieContents
{
    internal static void KeepOnlySavedTokens(AuthenticationProperties properties)
    {
        List<AuthenticationToken> keptTokens = [.. properties.GetTokens().Where(token => SavedTokenNames.Contains(token.Name))];
        properties.StoreTokens(keptTokens);
    }

    internal static readonly IReadOnlyList<string> DroppedClaimTypes =
    [
        "jti",
        "typ",
        "auth_time",
        "session_state",
        "email_verified",
        "realm_access",
        "resource_access",
        "organization"
    ];

    internal static readonly IReadOnlyList<string> SavedTokenNames =
    [
        "access_token",
        "refresh_token",
        "id_token",
        "expires_at"
    ];
}
