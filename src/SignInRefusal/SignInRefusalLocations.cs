/*
 * Builds app-relative addresses under the request's PathBase and converts refusal kinds to and
 * from their query-string text.
 */
using Microsoft.AspNetCore.Http;

namespace TELTATRO.Identity.Client.SignInRefusal;

internal static class SignInRefusalLocations
{
    public static string Refusal(HttpRequest request, SignInRefusalOptions options,
        SignInRefusalKind? kind = null)
    {
        string location = Local(request, options.Path);

        // Example: PathBase /app, Path /sign-in-refused and kind Audience give
        // /app/sign-in-refused?kind=audience; with no kind the query is left off.
        return kind is null ? location : $"{location}?kind={KindText(kind.Value)}";
    }

    public static string Local(HttpRequest request, string path)
    {
        var combined = request.PathBase.Add(new PathString(path));

        return combined.Value ?? "/";
    }

    public static string KindText(SignInRefusalKind kind) => kind switch
    {
        SignInRefusalKind.Removed => "removed",
        SignInRefusalKind.Audience => "audience",
        SignInRefusalKind.Unavailable => "unavailable",
        _ => "failed"
    };

    /// <summary>
    /// Matching ignores case; a missing or unrecognised value becomes Failed, which KindText writes
    /// back as failed.
    /// </summary>
    public static SignInRefusalKind ParseKind(string? value) => value?.ToLowerInvariant() switch
    {
        "removed" => SignInRefusalKind.Removed,
        "audience" => SignInRefusalKind.Audience,
        "unavailable" => SignInRefusalKind.Unavailable,
        _ => SignInRefusalKind.Failed
    };
}
