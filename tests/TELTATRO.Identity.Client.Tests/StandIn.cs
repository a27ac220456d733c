/*
 * Hosts the identity-provider app from KeycloakStandIn on a loopback port for one test class, as
 * an xUnit class fixture. It gives tests the authority URL, the realm data, a client configuration
 * and a helper that signs a user in. Tests that read or change the realm lock Realm.Sync, because
 * the running server changes the same data on its request threads. RecordingLogger collects
 * messages under a lock for the same reason.
 */
using System.Net;
using System.Text.Json.Nodes;
using Keycloak;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.Common.Logging;
using TELTATRO.Identity.Client.Configuration;

namespace TELTATRO.Identity.Client.Tests;

/// <summary>The identity-provider stand-in, started on a free loopback port for one test class.</summary>
public sealed class StandIn : IAsyncLifetime
{
    private WebApplication _app = null!;

    public string BaseURL { get; private set; } = "";

    public string Authority => BaseURL + "/realms/b3";

    /// <summary>
    /// Resolved from the running app's services, so it is the same realm the server reads and
    /// writes.
    /// </summary>
    public Realm Realm => _app.Services.GetRequiredService<Realm>();

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system pick a free port, which is read back from the app's
        // URLs after it starts.
        _app = KeycloakStandIn.Create(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        BaseURL = $"http://localhost:{new Uri(_app.Urls.First()).Port}";
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    public OIDCConfiguration Config(string adminClientID = "b3-admin", string adminClientSecret = "admin-secret") => new()
    {
        Authority = Authority,
        ClientID = "b3-web",
        ClientSecret = "web-secret",
        AdminClientID = adminClientID,
        AdminClientSecret = adminClientSecret,
        ProviderHint = "keycloak"
    };

    public string UserID(string username)
    {
        // First throws if no user has that username, which fails the calling test at once.
        lock (Realm.Sync) return Realm.Users.First(u => u.Username == username).ID;
    }

    /// <summary>Signs the user in with the code flow, as a client would, and gives the token response.</summary>
    public async Task<JsonObject> SignIn(string username, string password)
    {
        // Redirects are not followed, so the 302 from the login keeps its Location header with the
        // authorization code.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        const string redirectURI = "http://127.0.0.1:1/callback";
        var authorize = QueryHelpers.AddQueryString(Authority + "/protocol/openid-connect/auth", new Dictionary<string, string?>
        {
            ["client_id"] = "b3-web", ["redirect_uri"] = redirectURI, ["response_type"] = "code",
            ["response_mode"] = "query", ["scope"] = "openid profile"
        });
        // The credentials are posted straight to the authorize endpoint. Response mode "query"
        // puts the code in the redirect's query string, which is parsed on the next line.
        using var login = await http.PostAsync(authorize, new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = username, ["password"] = password }));
        Assert.Equal(HttpStatusCode.Redirect, login.StatusCode);
        var code = QueryHelpers.ParseQuery(login.Headers.Location!.Query)["code"].ToString();

        using var token = await http.PostAsync(Authority + "/protocol/openid-connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code", ["code"] = code, ["redirect_uri"] = redirectURI,
            ["client_id"] = "b3-web", ["client_secret"] = "web-secret"
        }));
        // Returns the token endpoint's JSON response as is; ApiTests reads its access_token.
        return JsonNode.Parse(await token.Content.ReadAsStringAsync())!.AsObject();
    }
}

/// <summary>The caller's logger: keeps every message.</summary>
public sealed class RecordingLogger : IErrorLogger
{
    public List<string> Messages { get; } = [];

    public void AddToErrorLog(string message) => Add(message);
    public void AddToErrorLog(string message, LogMetaData metaData) => Add(message);
    public void AddToErrorLog(Exception exception, string message, LogMetaData metaData) => Add(message + ": " + exception.Message);
    public void AddToSystemLog(string message, LogMetaData metaData) => Add(message);

    private void Add(string message)
    {
        // The list is locked because the API under test may log from its request threads while a
        // test is reading or adding messages.
        lock (Messages) Messages.Add(message);
    }
}
