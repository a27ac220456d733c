/*
 * Runs a web app that uses the library's web authentication, sign-in refusal, audience gate and
 * user-authenticated HTTP client, and drives it with a Browser against the OpenID Connect provider
 * that StandIn configures. xUnit makes a new class instance per test, so each test starts its own
 * app in InitializeAsync and disposes it afterwards. The StandIn fixture and its realm are shared
 * by the whole class, so a test that changes the realm restores it. The app's routes expose the
 * user's claims, saved tokens and a userinfo call, and the private classes below record the
 * session's tenant and data store.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.Common.Logging;
using TELTATRO.Common.SessionState;
using TELTATRO.Common.Tenancy;
using TELTATRO.Identity.Client.Configuration;
using TELTATRO.Identity.Client.Extensions;
using TELTATRO.Identity.Client.IdentityCallbacks;
using TELTATRO.Identity.Client.SignInRefusal;
using TELTATRO.Identity.Client.StartupExtensions;
using TELTATRO.Identity.Client.Tenancy;

namespace TELTATRO.Identity.Client.Tests;

/// <summary>
/// A web app registered with AddB3WebAuthentication and the sign-in refusal, signed in to
/// through a browser against the stand-in.
/// </summary>
public sealed class WebTests(StandIn standIn) : IClassFixture<StandIn>, IAsyncLifetime
{
    private readonly RecordingLogger _logger = new();
    private readonly SessionRecorder _session = new();
    private WebApplication _app = null!;
    private string _appURL = "";

    public async Task InitializeAsync() => (_app, _appURL) = await StartWebApp(standIn.Config());

    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>
    /// Also used directly by the unreachable-provider test, which needs an app with a different
    /// authority.
    /// </summary>
    private Task<(WebApplication, string)> StartWebApp(OIDCConfiguration config) => TestHost.Start(services =>
    {
        // Registering the field instances lets assertions read what the app logged and stored in
        // the session.
        services.AddSingleton<IErrorLogger>(_logger);
        services.AddSingleton<ITenantCatalog>(new TenantCatalog());
        services.AddSingleton<IUserSessionState>(_session);
        // MarkingCallbacks adds the app:callbacks claim that the "/" route reports as marked.
        services.AddB3WebAuthentication(config, new MarkingCallbacks());
        // Users without the portal-user role are refused, which the audience-gate test relies on.
        services.AddB3SignInRefusal(new SignInRefusalOptions { IsEnabled = true, AudienceRole = "portal-user" });
        // GetAsync("") in the /userinfo route calls this base address.
        services.AddB3UserAuthenticatedHttpClient("userinfo", config.Authority + "/protocol/openid-connect/userinfo");
    }, app =>
    {
        app.UseAuthentication();
        // Placed after authentication, so the gate can read context.User, and before
        // authorization.
        app.UseB3AudienceGate();
        app.UseAuthorization();
        app.MapB3SignInRefusal();
        app.MapGet("/", (HttpContext context) => new
        {
            id = context.User.GetUserID(),
            displayName = context.User.GetUserDisplayName(),
            tenant = context.User.GetTenantName(),
            roles = context.User.FindAll("role").Select(c => c.Value),
            marked = context.User.HasClaim("app:callbacks", "ran")
        }).RequireAuthorization();
        app.MapGet("/tokens", async Task<Dictionary<string, string>> (HttpContext context) =>
            (await context.AuthenticateAsync()).Properties!.GetTokens().ToDictionary(t => t.Name, t => t.Value)).RequireAuthorization();
        // The route is anonymous, so the outcome depends only on whether the caller is signed in.
        app.MapGet("/userinfo", async (IHttpClientFactory factory) =>
        {
            using var response = await factory.CreateClient("userinfo").GetAsync("");
            // A 401 answer becomes the text "Unauthorized", which the anonymous check compares
            // against.
            return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : response.StatusCode.ToString();
        }).AllowAnonymous();
    });

    /// <summary>
    /// Deserialized with JsonSerializerOptions.Web, which matches the camelCase names of the
    /// anonymous object returned by "/".
    /// </summary>
    private record Home(string Id, string DisplayName, string Tenant, string[] Roles, bool Marked);

    /// <summary>
    /// Requesting "/" while signed out is expected to end on the provider's login page. Submitting
    /// that form completes the sign-in and returns the final page.
    /// </summary>
    private async Task<Page> SignIn(Browser browser, string username)
    {
        var login = await browser.Get(_appURL + "/");
        Assert.Contains("<h1>Sign in</h1>", login.Html);
        // Seeded users are expected to have the password username + "-password".
        return await browser.Submit(login, new() { ["username"] = username, ["password"] = username + "-password" });
    }

    private async Task<Dictionary<string, string>> SavedTokens(Browser browser) =>
        System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>((await browser.Get(_appURL + "/tokens")).Html)!;

    [Fact]
    public async Task WebSignIn_SignsASeededUserInWithRolesTenantAndOnlyTheSavedTokens()
    {
        using var browser = new Browser();
        var home = System.Text.Json.JsonSerializer.Deserialize<Home>((await SignIn(browser, "alice")).Html, System.Text.Json.JsonSerializerOptions.Web)!;

        Assert.Equal((standIn.UserID("alice"), "Alice Adams", "acme", true), (home.Id, home.DisplayName, home.Tenant, home.Marked));
        Assert.Contains("portal-user", home.Roles);
        // TenantCatalog builds the data store name as tenantCode + "-db", so acme gives acme-db.
        Assert.Equal(("acme", "acme-db"), (_session.Tenant?.Code, _session.DataStore?.Name));
        var tokens = await SavedTokens(browser);
        // Order() makes the check independent of JSON key order and requires exactly these four
        // tokens.
        Assert.Equal(["access_token", "expires_at", "id_token", "refresh_token"], tokens.Keys.Order());
        Assert.Contains("\"preferred_username\":\"alice\"", (await browser.Get(_appURL + "/userinfo")).Html);

        using var anonymous = new Browser();
        // Without a signed-in user, the provider answers 401.
        Assert.Equal("Unauthorized", (await anonymous.Get(_appURL + "/userinfo")).Html);
    }

    [Fact]
    public async Task UserTokenRefresher_RenewsAnExpiringToken_AndARefusedRefreshSignsOut()
    {
        using var browser = new Browser();
        var lifespan = standIn.Realm.AccessTokenLifespan;
        // A 10-second lifespan is meant to make the token count as expiring at once.
        standIn.Realm.AccessTokenLifespan = 10;
        try
        {
            await SignIn(browser, "dave");
            var first = (await SavedTokens(browser))["access_token"];
            // Two reads in a row are expected to see different access tokens, because the second
            // request renews the first.
            Assert.NotEqual(first, (await SavedTokens(browser))["access_token"]);

            // Disabling dave makes the provider refuse the next refresh. The app should then sign
            // him out and send the browser back to the login page.
            lock (standIn.Realm.Sync)
                standIn.Realm.Users.Single(u => u.Username == "dave").Enabled = false;
            Assert.Contains("<h1>Sign in</h1>", (await browser.Get(_appURL + "/tokens")).Html);
        }
        finally
        {
            // The realm is shared by the class fixture, so the lifespan and the user must be
            // restored even if an assertion fails.
            standIn.Realm.AccessTokenLifespan = lifespan;
            lock (standIn.Realm.Sync)
                standIn.Realm.Users.Single(u => u.Username == "dave").Enabled = true;
        }
    }

    [Fact]
    public async Task AudienceGate_RedirectsAUserWithoutTheAudienceRole_AndRefusesNonHtmlCalls()
    {
        using var browser = new Browser();
        var refused = await SignIn(browser, "bob");

        // bob lacks portal-user, so the gate redirects him to the refusal page with kind=audience.
        Assert.Equal("/sign-in-refused?kind=audience", refused.URL.PathAndQuery);
        Assert.Contains("This site is for a different group of people", refused.Html);
        // For a caller asking for JSON, the gate answers 403 instead of redirecting.
        browser.Accept = "application/json";
        Assert.Equal(HttpStatusCode.Forbidden, (await browser.Get(_appURL + "/")).Status);
    }

    [Fact]
    public async Task UserWithoutATenant_IsRefusedAsRemoved_AndSignsOutAtTheProviderWithTheIDTokenHint()
    {
        using var browser = new Browser();
        var refused = await SignIn(browser, "carol");
        Assert.Equal("/sign-in-refused?kind=removed", refused.URL.PathAndQuery);
        // &#39; is the HTML-encoded apostrophe.
        Assert.Contains("Your account isn&#39;t set up for this site", refused.Html);

        // A wrong antiforgery value is rejected: the browser ends on /sign-in-refused with no kind
        // and never reaches a logout URL.
        var forged = await browser.Submit(refused, new() { ["__RequestVerificationToken"] = "forged" });
        Assert.Equal("/sign-in-refused", forged.URL.PathAndQuery);
        Assert.DoesNotContain(browser.Visited, url => url.AbsolutePath.EndsWith("/logout"));

        var signedOut = await browser.Submit(refused);
        var logout = browser.Visited.Single(url => url.AbsolutePath.EndsWith("/protocol/openid-connect/logout"));
        // A JWT's first segment base64url-encodes a JSON object starting with '{"', so it begins
        // "ey".
        Assert.Contains("id_token_hint=ey", logout.Query);
        Assert.Contains(browser.Visited, url => url.AbsolutePath == "/signout-callback-oidc");
        Assert.Contains("<h1>Sign in</h1>", signedOut.Html);
    }

    [Fact]
    public async Task UnreachableProvider_ShowsTheUnavailablePage()
    {
        var config = standIn.Config();
        // Nothing is expected to listen on port 1, so any call to the authority fails.
        config.Authority = "http://localhost:1/realms/b3";
        var (app, url) = await StartWebApp(config);
        // Disposes this second app at the end of the test. The class-level app is disposed
        // separately.
        await using var _ = app;
        using var browser = new Browser();

        var page = await browser.Get(url + "/");
        Assert.Equal("/sign-in-refused?kind=unavailable", page.URL.PathAndQuery);
        Assert.Contains("Sign-in is unavailable", page.Html);
    }

    /// <summary>
    /// Adds a marker claim to the first identity during token validation, which shows that the
    /// library ran the app's callbacks.
    /// </summary>
    private sealed class MarkingCallbacks : IdentityClientCallbacks
    {
        public override Task TokenValidatedAdditionalHandler(TokenValidatedContext ctx)
        {
            ctx.Principal!.Identities.First().AddClaim(new Claim("app:callbacks", "ran"));
            return Task.CompletedTask;
        }
    }

    private sealed class TenantCatalog : ITenantCatalog
    {
        /// <summary>
        /// Only acme and globex exist, so GetTenantByCode returns null for any other code.
        /// </summary>
        public IReadOnlyCollection<Tenant> AllTenants { get; } = [new Tenant { Code = "acme" }, new Tenant { Code = "globex" }];

        public Task<Tenant?> GetTenantByCode(string tenantCode, CancellationToken cancellationToken) =>
            Task.FromResult(AllTenants.FirstOrDefault(t => t.Code == tenantCode));

        /// <summary>
        /// Returns a configuration for any code, even one with no tenant.
        /// </summary>
        public Task<DataStoreConfiguration?> GetDataStoreConfiguration(string tenantCode, CancellationToken cancellationToken) =>
            Task.FromResult<DataStoreConfiguration?>(new DataStoreConfiguration { Name = tenantCode + "-db" });
    }

    private sealed class SessionRecorder : IUserSessionState
    {
        public Tenant? Tenant { get; private set; }
        public DataStoreConfiguration? DataStore { get; private set; }

        /// <summary>
        /// The assignment expression is the task's result, so each setter records its value and
        /// completes in one step.
        /// </summary>
        public Task SetActiveTenant(Tenant tenant) => Task.FromResult(Tenant = tenant);
        public Task SetActiveDataStore(DataStoreConfiguration dataStore) => Task.FromResult(DataStore = dataStore);
    }
}
