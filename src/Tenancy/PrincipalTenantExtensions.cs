using System.Security.Claims;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TELTATRO.Identity.Client.Tenancy;

/// <summary>One organization the principal belongs to.</summary>
public sealed record OrganizationMembership(string Name, string? ID);

public static class PrincipalTenantExtensions
{
    /// <summary>
    /// The memberships named by every <c>b3:organization</c> claim. A claim holds either a JSON array
    /// of organization objects (<c>name</c>, <c>id</c>) or, once the token handler has split the
    /// array, one such object. Entries without a name are skipped.
    /// </summary>
    public static IReadOnlyList<OrganizationMembership> ParseRawOrganizationClaims(ClaimsIdentity identity)
    {
        var memberships = new List<OrganizationMembership>();
        foreach (var claim in identity.FindAll("b3:organization"))
        {
            JToken parsed;
            try
            {
                parsed = JToken.Parse(claim.Value);
            }
            catch (JsonReaderException)
            {
                continue;
            }

            IEnumerable<JToken> organizations = parsed is JArray array ? array : new[] { parsed };
            foreach (var organization in organizations.OfType<JObject>())
            {
                var name = organization.Value<string>("name");
                if (!string.IsNullOrEmpty(name))
                    memberships.Add(new OrganizationMembership(name, organization.Value<string>("id")));
            }
        }
        return memberships;
    }

    /// <summary>The first <c>b3:tenant</c> claim, or null when the principal has none.</summary>
    public static string? GetTenantName(this ClaimsPrincipal principal)
        => principal.FindFirst("b3:tenant")?.Value;
}
