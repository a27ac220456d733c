/*
 * With the keycloak hint, GetAdminAPIBaseURL keeps any path before "/realms/", inserts "admin" in
 * front of it, and ignores a trailing slash on the authority.
 */
using TELTATRO.Identity.Client.Configuration;

namespace TELTATRO.Identity.Client.Tests;

public class ConfigurationTests
{
    [Fact]
    public void KeycloakAdminAPIBaseURL_KeepsThePathBeforeRealms()
    {
        string Derive(string authority) => new OIDCConfiguration { Authority = authority, ProviderHint = "keycloak" }.GetAdminAPIBaseURL();

        Assert.Equal("https://kc.example.com/auth/admin/realms/b3", Derive("https://kc.example.com/auth/realms/b3"));
        Assert.Equal("http://localhost:8180/admin/realms/b3", Derive("http://localhost:8180/realms/b3/"));
    }
}
