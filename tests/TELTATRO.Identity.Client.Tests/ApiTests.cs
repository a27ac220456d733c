/*
 * Starts an API with AddB3ApiAuthentication and the admin services through TestHost, then calls it
 * with tokens that the StandIn fixture issues. The API maps four endpoints: one echoes the
 * caller's claims and raw bearer token, one evaluates a named policy, one is guarded by the
 * HasScopeOrRole attribute, and one is the audience-grant endpoint. InitializeAsync and
 * DisposeAsync run around each test, so every test gets its own API instance, while the identity
 * provider is shared by the class. CallingApp builds a separate provider that acts as the app
 * calling that grant endpoint.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.Common.Logging;
using TELTATRO.Identity.Client.Admin;
using TELTATRO.Identity.Client.Admin.Model;
using TELTATRO.Identity.Client.AudienceGrant;
using TELTATRO.Identity.Client.Authorization;
using TELTATRO.Identity.Client.Configuration;
using TELTATRO.Identity.Client.StartupExtensions;
using TELTATRO.Identity.Client.Token;
using TELTATRO.Identity.Client.TokenHandlers;

namespace TELTATRO.Identity.Client.Tests;

/// <summary>
/// An API registered with AddB3ApiAuthentication, the authenticated HTTP clients that call it, and
/// the audience grant between a calling app and the identity app.
/// </summary>
public sealed class ApiTests(StandIn standIn) : IClassFixture<StandIn>, IAsyncLifetime
{
    private readonly RecordingLogger _logger = new();
    private WebApplication _api = null!;
    private string _apiURL = "";

    public async Task InitializeAsync()
    {
        (_api, _apiURL) = await TestHost.Start(services =>
        {
            // The API logs to the test's logger, so tests can check the messages that
            // authorization and the grant endpoint write.
            services.AddSingleton<IErrorLogger>(_logger);
            services.AddB3ApiAuthentication(standIn.Config());
            services.AddB3IdentityAdmin();
        }, app =>
        {
            // The raw Authorization header is echoed so that tests can compare the tokens
            // different clients actually sent.
            app.MapGet("/whoami", (HttpContext context) => new
            {
                name = context.User.FindFirstValue("preferred_username"),
                client = context.User.FindFirstValue("azp"),
                token = context.Request.Headers.Authorization.ToString(),
                roles = context.User.FindAll("role").Select(c => c.Value).Order(),
                tenants = context.User.FindAll("b3:tenant").Select(c => c.Value),
                tenantIDs = context.User.FindAll("b3:tenant:id").Select(c => c.Value)
            }).RequireAuthorization();
            // Evaluates the policy named in the route against the already authenticated user and
            // returns only whether it succeeded.
            app.MapGet("/can/{policy}", async (string policy, HttpContext context, IAuthorizationService authorization) =>
                (await authorization.AuthorizeAsync(context.User, policy)).Succeeded).RequireAuthorization();
            // Guarded only by the attribute: an authenticated user without the reporting scope or
            // role gets 403.
            app.MapGet("/reports", [HasScopeOrRole("reporting")] () => "reports");
            // The resolver accepts only the X-API-KEY value "portal-key" and maps it to the
            // portal-user role in globex; any other key gets null, and the grant is refused with
            // 403.
            app.MapB3AudienceGrantEndpoint("service-account-b3-web", context =>
                context.Request.Headers["X-API-KEY"] == "portal-key" ? new AudienceGrantTarget("portal-user", "globex") : null);
        });
    }

    public async Task DisposeAsync() => await _api.DisposeAsync();

    /// <summary>
    /// Signs the user in with the password convention the fixture's users follow, which is the
    /// username plus "-password". It returns a client that sends the access token to this API.
    /// </summary>
    private async Task<HttpClient> Bearer(string username)
    {
        var token = (await standIn.SignIn(username, username + "-password"))["access_token"]!.ToString();
        return new HttpClient { BaseAddress = new Uri(_apiURL), DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", token) } };
    }

    /// <summary>
    /// GetFromJsonAsync uses the web serializer defaults, which match JSON names
    /// case-insensitively, so the endpoint's lowercase names bind to these properties.
    /// </summary>
    private record WhoAmI(string Name, string Client, string Token, string[] Roles, string[] Tenants, string[] TenantIDs);

    [Fact]
    public async Task ApiAuthentication_AcceptsStandInTokensWithRolesAndTenants_AndRefusesOthers()
    {
        using var alice = await Bearer("alice");
        var me = (await alice.GetFromJsonAsync<WhoAmI>("/whoami"))!;
        Assert.Equal("alice", me.Name);
        // The roles include the realm's default ones, and ordinal order puts "Admin" first.
        Assert.Equal(["Admin", "default-roles-b3", "offline_access", "portal-user", "reporting", "uma_authorization"], me.Roles.Order(StringComparer.Ordinal));
        Assert.Equal(["acme"], me.Tenants);
        lock (standIn.Realm.Sync)
            Assert.Equal([standIn.Realm.Organizations.Single(o => o.Name == "acme").ID], me.TenantIDs);

        using var anonymous = new HttpClient { BaseAddress = new Uri(_apiURL) };
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/whoami")).StatusCode);
        // The token's last four characters are replaced, so it no longer validates and the API
        // answers 401.
        anonymous.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", alice.DefaultRequestHeaders.Authorization!.Parameter![..^4] + "AAAA");
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/whoami")).StatusCode);

        // A valid token the stand-in minted for a client whose audience is not this API's.
        var reports = new ClientCredentialsTokenProvider(new OIDCConfiguration { Authority = standIn.Authority, ClientID = "b3-reports", ClientSecret = "reports-secret" });
        // The token is fetched with the b3-reports client's own credentials.
        anonymous.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await reports.GetAccessToken());
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/whoami")).StatusCode);
    }

    [Fact]
    public async Task ScopeOrRolePolicies_AdmitScopeRoleOrAuthorityClaim_AndRefuseTheRest()
    {
        using var alice = await Bearer("alice");
        Assert.True(await alice.GetFromJsonAsync<bool>("/can/reporting"));
        Assert.True(await alice.GetFromJsonAsync<bool>("/can/alice@example.com"));
        // Alice has no scope or role called acme. The refusal is written to the shared logger,
        // which the next assertion reads.
        Assert.False(await alice.GetFromJsonAsync<bool>("/can/acme"));
        Assert.Contains(_logger.Messages, m => m.Contains("missing scope/role 'acme'"));

        var authorization = _api.Services.GetRequiredService<IAuthorizationService>();
        // Builds a principal carrying only a claim whose type is the policy name, to test matching
        // on the claim value.
        ClaimsPrincipal WithScope(string value) => new(new ClaimsIdentity([new Claim("data:user_information", value)], "test"));
        Assert.True((await authorization.AuthorizeAsync(WithScope("View"), "data:user_information")).Succeeded);
        // "view" fails where "View" passed, so the value comparison is case-sensitive.
        Assert.False((await authorization.AuthorizeAsync(WithScope("view"), "data:user_information")).Succeeded);

        Assert.Equal("reports", await alice.GetStringAsync("/reports"));
        using var bob = await Bearer("bob");
        // Bob is authenticated but lacks reporting, so he gets 403 rather than 401.
        Assert.Equal(HttpStatusCode.Forbidden, (await bob.GetAsync("/reports")).StatusCode);
    }

    [Fact]
    public async Task AuthenticatedHttpClients_SendTheClientAndAdminTokens()
    {
        var services = new ServiceCollection();
        services.AddSingleton<IErrorLogger>(_logger);
        services.AddB3ApiAuthentication(standIn.Config());
        services.AddB3IdentityQueries();
        // The "service" client is expected to carry a token for the web client (azp b3-web), and
        // the "admin" client one for b3-admin.
        services.AddB3AuthenticatedHttpClient("service", _apiURL);
        services.AddB3AdminAuthenticatedHttpClient("admin", _apiURL);
        var factory = services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>();

        var first = (await factory.CreateClient("service").GetFromJsonAsync<WhoAmI>("/whoami"))!;
        var second = (await factory.CreateClient("service").GetFromJsonAsync<WhoAmI>("/whoami"))!;
        Assert.Equal("b3-web", first.Client);
        // Two separate clients sent the same token, which shows the token is reused across
        // requests rather than fetched for each one.
        Assert.Equal(first.Token, second.Token);
        Assert.Equal("b3-admin", (await factory.CreateClient("admin").GetFromJsonAsync<WhoAmI>("/whoami"))!.Client);
    }

    [Fact]
    public async Task RefusedClientCredentials_ThrowWithTheStatus()
    {
        var config = standIn.Config();
        config.ClientSecret = "wrong-secret";

        // A refused client-credentials request is expected to throw HttpRequestException carrying
        // the token endpoint's 401.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => new ClientCredentialsTokenProvider(config).GetAccessToken());
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }

    /// <summary>
    /// Builds a provider that plays the calling app. Its audience-grant client posts to this test's
    /// API with the given caller key, and BearerTokenDelegatingHandler adds a bearer token to those
    /// calls. "portal-key" is the only key the API's resolver accepts.
    /// </summary>
    private IServiceScope CallingApp(string callerKey)
    {
        var services = new ServiceCollection();
        services.AddSingleton<IErrorLogger>(_logger);
        services.AddB3ApiAuthentication(standIn.Config());
        services.AddB3IdentityAdmin();
        services.AddB3AudienceGrantClient(new AudienceGrantClientOptions { BaseAddress = new Uri(_apiURL), CallerKey = callerKey })
            .AddHttpMessageHandler<BearerTokenDelegatingHandler>();
        return services.BuildServiceProvider().CreateScope();
    }

    private static AudienceUserRequest Request(string name) =>
        new() { User = new UserRecord { UserName = name, Email = name + "@example.com" }, AudienceRoleName = "portal-user", TenantCode = "globex" };

    [Fact]
    public async Task AudienceGrant_CallingAppCreatesTheUser_IdentityAppGrantsIt()
    {
        using var scope = CallingApp("portal-key");
        // Created here means the API's grant endpoint granted the role and tenant to the user the
        // calling app had just created.
        var result = await scope.ServiceProvider.GetRequiredService<IIdentityAudienceUserCommands>().AddAudienceUser(Request("ivan"));

        Assert.Equal(AudienceUserOutcome.Created, result.Outcome);
        var queries = scope.ServiceProvider.GetRequiredService<IIdentityUserQueries>();
        Assert.Equal(["portal-user"], (await queries.GetUserRoles(result.User!.ID)).Select(r => r.Name));
        Assert.Contains(await queries.GetUserListForTenant("globex"), u => u.ID == result.User.ID);
    }

    [Fact]
    public async Task AudienceGrant_RefusedGrantDeletesTheNewUser_TakenEmailIsReported()
    {
        // With an unknown key the resolver returns null, so the grant endpoint refuses the call.
        using var scope = CallingApp("unknown-key");
        var audience = scope.ServiceProvider.GetRequiredService<IIdentityAudienceUserCommands>();

        var refused = await audience.AddAudienceUser(Request("judy"));
        // The refused grant makes the calling app delete the user it had just created, which the
        // log message and the empty search below confirm.
        Assert.Equal((AudienceUserOutcome.RoleGrantFailed, true), (refused.Outcome, refused.IsUserDeleted));
        Assert.Contains(_logger.Messages, m => m.Contains("was refused: 403"));
        Assert.Empty(await scope.ServiceProvider.GetRequiredService<IIdentityUserQueries>().GetUsers("judy"));

        // The username is new but the email is alice's, so the command stops before any grant is
        // attempted.
        var taken = new AudienceUserRequest { User = new UserRecord { UserName = "judy", Email = "alice@example.com" }, AudienceRoleName = "portal-user", TenantCode = "globex" };
        Assert.Equal(AudienceUserOutcome.AccountAlreadyExists, (await audience.AddAudienceUser(taken)).Outcome);
    }

    [Fact]
    public async Task AudienceGrantEndpoint_AnswersBadRequestForAUserIDThatIsNoGuid()
    {
        using var scope = CallingApp("portal-key");
        // The token comes from the ClientCredentialsTokenProvider registered in the calling app,
        // so the request is authenticated and only the body is at fault.
        var token = await scope.ServiceProvider.GetRequiredService<ClientCredentialsTokenProvider>().GetAccessToken();
        using var http = new HttpClient { BaseAddress = new Uri(_apiURL), DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", token) } };

        // A user ID that does not parse as a GUID gets 400 from the grant endpoint.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("api/identity/audience-grants", new AudienceGrantRequest("not-a-guid"))).StatusCode);
    }
}
