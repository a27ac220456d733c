/*
 * Carries an ID token for a short time to the refusal page's sign-out POST. Write encrypts it with
 * ASP.NET Core Data Protection under a fixed purpose, Read reverses that with the same purpose,
 * and Delete clears it. All three use a cookie scoped to the sign-out path under PathBase, so
 * browsers send it only with requests to that path.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace TELTATRO.Identity.Client.SignInRefusal;

internal static class SignInRefusalIDTokenCookie
{
    public static void Write(HttpContext context, SignInRefusalOptions options, string idToken)
    {
        IDataProtector protector = context.RequestServices.GetRequiredService<IDataProtectionProvider>().CreateProtector(Purpose);

        // A MaxAge of five minutes bounds how long the protected token stays in the browser.
        context.Response.Cookies.Append(Name, protector.Protect(idToken), CookieOptionsFor(context, options, maxAge: TimeSpan.FromMinutes(5)));
    }

    public static string? Read(HttpContext context)
    {
        var found = context.Request.Cookies.TryGetValue(Name, out string? value);
        if (!found || string.IsNullOrEmpty(value))
        {
            return null;
        }

        try
        {
            IDataProtector protector = context.RequestServices.GetRequiredService<IDataProtectionProvider>()
                .CreateProtector(Purpose);

            return protector.Unprotect(value);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // Tampered or key-rotated away: treat as absent rather than failing
            return null;
        }
    }

    public static void Delete(HttpContext context, SignInRefusalOptions options)
    {
        if (context.Request.Cookies.ContainsKey(Name))
        {
            // Browsers remove a cookie only when the deletion's Path matches, so the same options
            // builder is reused; nothing is written when the request did not carry the cookie.
            context.Response.Cookies.Delete(Name, CookieOptionsFor(context, options, maxAge: null));
        }
    }

    private static CookieOptions CookieOptionsFor(HttpContext context, SignInRefusalOptions options, TimeSpan? maxAge)
    {
        return new CookieOptions
        {
            HttpOnly = true,
            Secure = true,
            SameSite = SameSiteMode.Lax,
            IsEssential = true,
            Path = SignInRefusalLocations.Local(context.Request, options.SignOutPath),
            MaxAge = maxAge
        };
    }

    private const string Purpose = "B3.Identity.Client.SignInRefusal.IDToken.v1";

    private const string Name = ".B3.SignInRefusal.IDToken";
}
