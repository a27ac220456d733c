using System.Globalization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using TELTATRO.Identity.Client.Configuration;

namespace TELTATRO.Identity.Client.Token;

/// <summary>
/// Keeps the signed-in user's saved tokens fresh: an access token near its end is renewed with the
/// saved refresh token, and a refused refresh signs the user out.
/// </summary>
public class UserTokenRefresher(OIDCConfiguration config)
{
    public async Task ValidatePrincipal(CookieValidatePrincipalContext context)
    {
        var expiresAt = context.Properties.GetTokenValue("expires_at");
        var refreshToken = context.Properties.GetTokenValue("refresh_token");
        if (expiresAt == null || refreshToken == null)
            return;

        if (DateTimeOffset.TryParse(expiresAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)
            && at - TokenEndpointClient.RenewalMargin > DateTimeOffset.UtcNow)
            return;

        try
        {
            var response = await TokenEndpointClient.RequestToken(config.GetTokenEndpoint(), new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshToken,
                ["client_id"] = config.ClientID,
                ["client_secret"] = config.ClientSecret
            }, context.HttpContext.RequestAborted);

            foreach (var name in new[] { "access_token", "refresh_token", "id_token" })
            {
                if (response.Value<string>(name) is { } value)
                    context.Properties.UpdateTokenValue(name, value);
            }
            context.Properties.UpdateTokenValue("expires_at",
                TokenEndpointClient.ExpiresAt(response).ToString("o", CultureInfo.InvariantCulture));
            context.ShouldRenew = true;
        }
        catch (HttpRequestException)
        {
            context.RejectPrincipal();
            await context.HttpContext.SignOutAsync(context.Scheme.Name);
        }
    }
}
