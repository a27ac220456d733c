/*
 * Wraps an ICookieManager and, after each appended cookie, measures the chunk cookies the inner
 * manager just wrote for that key. It logs a warning through IErrorLogger if the cookie has spread
 * past MaximumChunks chunks or the room left in two chunks is within WarningMarginBytes. Reads and
 * deletes pass straight through.
 */
using TELTATRO.Common.Logging;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Net.Http.Headers;

namespace TELTATRO.Identity.Client.StartupExtensions;

internal sealed class SignInCookieSizeWatch(ICookieManager inner) : ICookieManager
{
    private ICookieManager _inner = inner;

    internal const int MaximumChunks = 2;

    internal const int WarningMarginBytes = 200;

    public string? GetRequestCookie(HttpContext context, string key)
    {
        return _inner.GetRequestCookie(context, key);
    }

    public void DeleteCookie(HttpContext context, string key, CookieOptions options)
    {
        _inner.DeleteCookie(context, key, options);
    }

    public void AppendResponseCookie(HttpContext context, string key, string? value,
        CookieOptions options)
    {
        // Only Set-Cookie headers added by the inner call are examined, so cookies appended
        // earlier in the same response are not counted.
        int indexBeforeCookies = context.Response.Headers.SetCookie.Count;

        _inner.AppendResponseCookie(context, key, value, options);

        // Chunk cookies are named key followed by C and a number; the base cookie named key itself
        // fails IsChunkOf, so a cookie written in one piece leaves the list empty.
        List<int> chunkLengths = [.. context.Response.Headers.SetCookie
            .Skip(indexBeforeCookies)
            .Select(header => SetCookieHeaderValue.TryParse(header, out SetCookieHeaderValue? cookie)
                ? cookie
                : null)
            .Where(cookie => cookie is not null && IsChunkOf(cookie.Name.Value, key))
            .Select(cookie => cookie!.Value.Length)
            .Where(length => length > 0)];

        if (chunkLengths.Count == 0)
        {
            return;
        }

        int totalBytes = chunkLengths.Sum();
        // Room left if each chunk can be as long as the first: chunks of 4050 and 3000 bytes leave
        // 8100 - 7050 = 1050 and stay quiet, while 4050 and 3900 leave 150 and log.
        int spareBytes = (MaximumChunks * chunkLengths[0]) - totalBytes;

        if (chunkLengths.Count <= MaximumChunks && spareBytes > WarningMarginBytes)
        {
            return;
        }

        string detail = chunkLengths.Count > MaximumChunks
            ? $"already {chunkLengths.Count} chunks"
            : $"{spareBytes} bytes short of a third chunk";

        IServiceProvider? services = context.RequestServices;

        if (services is null)
        {
            return;
        }

        IErrorLogger? logger = services.GetService<IErrorLogger>();

        logger?.AddToErrorLog(
            $"Warning: the sign-in cookie '{key}' issued on {context.Request.Path} is {totalBytes} bytes, {detail}. Past two chunks a token-refresh response overflows the proxy's 16 KB header buffer and the browser gets a 502; trim what the cookie carries or the user's roles.",
            LogMetaData.None);
    }

    private static bool IsChunkOf(string? name, string key)
    {
        if (name is null || name.Length <= key.Length + 1)
        {
            return false;
        }

        return name.StartsWith(key + "C", StringComparison.Ordinal)
            && int.TryParse(name.AsSpan(key.Length + 1), out _);
    }
}
