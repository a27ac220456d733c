/*
 * A null, empty or whitespace AudienceRole admits every user; otherwise the user must be in that
 * role.
 */
using System.Security.Claims;

namespace TELTATRO.Identity.Client.SignInRefusal;

internal static class AudienceRule
{
    public static bool Admits(ClaimsPrincipal user, SignInRefusalOptions options)
    {
        return string.IsNullOrWhiteSpace(options.AudienceRole) || user.IsInRole(options.AudienceRole);
    }
}
