/*
 * Checks how PrincipalTenantExtensions reads organization and tenant claims. An organization claim
 * may hold a JSON array or a single JSON object, and the tenant name comes from the first
 * b3:tenant claim.
 */
using System.Security.Claims;
using TELTATRO.Identity.Client.Tenancy;

namespace TELTATRO.Identity.Client.Tests;

public class TenancyTests
{
    [Fact]
    public void OrganizationClaims_AreReadFromAnArrayAndFromSplitObjects()
    {
        var identity = new ClaimsIdentity(new[]
        {
            new Claim("b3:organization", """[{"name":"acme","id":"1"},{"name":"globex"}]"""),
            new Claim("b3:organization", """{"name":"initech","id":"3"}"""),
        });

        var memberships = PrincipalTenantExtensions.ParseRawOrganizationClaims(identity);

        // Memberships follow claim order, then array order. An object without an id, such as
        // globex, yields a null ID.
        Assert.Equal(new[] { ("acme", "1"), ("globex", (string?)null), ("initech", "3") },
            memberships.Select(m => (m.Name, m.ID)));
    }

    [Fact]
    public void GetTenantName_GivesTheFirstTenantClaim_OrNull()
    {
        var withTenants = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("b3:tenant", "acme"), new Claim("b3:tenant", "globex") }));

        Assert.Equal("acme", withTenants.GetTenantName());
        Assert.Null(new ClaimsPrincipal(new ClaimsIdentity()).GetTenantName());
    }
}
