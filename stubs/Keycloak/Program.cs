// A stand-in for the identity provider: a small in-memory Keycloak-style server that serves the OIDC
// and admin REST URLs the library calls, seeded from realm.json. Not the real provider.
// Start: dotnet run --project stubs/Keycloak -- --urls http://localhost:8180
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

namespace Keycloak;

public static class KeycloakStandIn
{
    public static void Main(string[] args) => Create(args).Run();

    /// <summary>The stand-in, not yet started; the realm file comes from the "Realm" setting or beside the program.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var realm = Realm.Load(builder.Configuration["Realm"] ?? Path.Combine(AppContext.BaseDirectory, "realm.json"));
        builder.Services.AddSingleton(realm);
        builder.Services.AddSingleton<Tokens>();

        var app = builder.Build();
        var tokens = app.Services.GetRequiredService<Tokens>();
        MapOIDC(app.MapGroup("/realms/{realm}").AddEndpointFilter(RealmFilter(realm)), realm, tokens);
        AdminEndpoints.Map(app.MapGroup("/admin/realms/{realm}").AddEndpointFilter(RealmFilter(realm)).AddEndpointFilter(AdminFilter(realm, tokens)), realm);
        return app;
    }

    /// <summary>
    /// Only the one realm loaded from the file is served, and any other realm name in the path gets
    /// a 404, whereas Keycloak serves every realm it holds.
    /// </summary>
    private static Func<EndpointFilterInvocationContext, EndpointFilterDelegate, ValueTask<object?>> RealmFilter(Realm realm) =>
        (context, next) => context.HttpContext.GetRouteValue("realm") as string == realm.Name
            ? next(context)
            : ValueTask.FromResult<object?>(Results.NotFound(new JsonObject { ["error"] = "Realm not found." }));

    /// <summary>Admin calls need a live token of a client that may use the admin API.</summary>
    private static Func<EndpointFilterInvocationContext, EndpointFilterDelegate, ValueTask<object?>> AdminFilter(Realm realm, Tokens tokens) =>
        (context, next) =>
        {
            var grant = BearerGrant(context.HttpContext.Request, tokens);
            if (grant == null)
                return ValueTask.FromResult<object?>(Results.Unauthorized());
            lock (realm.Sync)
            {
                // Admin access depends only on the client's AdminAPI flag, so any live token of
                // such a client passes, whether it belongs to a user or not; Keycloak instead
                // checks the realm-management roles held by the token's user or service account.
                if (realm.Client(grant.ClientID)?.AdminAPI != true)
                    return ValueTask.FromResult<object?>(Results.Json(new JsonObject { ["error"] = "unknown_error" }, statusCode: 403));
            }
            return next(context);
        };

    private static Grant? BearerGrant(HttpRequest request, Tokens tokens)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? tokens.AccessToken(header[7..].Trim()) : null;
    }

    private static string Issuer(HttpRequest request, Realm realm) => $"{request.Scheme}://{request.Host}/realms/{realm.Name}";

    private static void MapOIDC(RouteGroupBuilder oidc, Realm realm, Tokens tokens)
    {
        oidc.MapGet("/.well-known/openid-configuration", (HttpRequest request) =>
        {
            var issuer = Issuer(request, realm);
            var endpoints = issuer + "/protocol/openid-connect";
            return Results.Json(new JsonObject
            {
                ["issuer"] = issuer,
                ["authorization_endpoint"] = endpoints + "/auth",
                ["token_endpoint"] = endpoints + "/token",
                ["userinfo_endpoint"] = endpoints + "/userinfo",
                ["end_session_endpoint"] = endpoints + "/logout",
                ["jwks_uri"] = endpoints + "/certs",
                ["response_types_supported"] = new JsonArray("code"),
                ["response_modes_supported"] = new JsonArray("query", "form_post"),
                ["grant_types_supported"] = new JsonArray("authorization_code", "refresh_token", "client_credentials"),
                ["subject_types_supported"] = new JsonArray("public"),
                ["id_token_signing_alg_values_supported"] = new JsonArray("RS256"),
                ["code_challenge_methods_supported"] = new JsonArray("S256"),
                ["scopes_supported"] = new JsonArray("openid", "profile", "email", "roles")
            });
        });

        oidc.MapGet("/protocol/openid-connect/certs", () => Results.Json(tokens.Certificates()));

        // No session cookie is set, so every authorization request shows the sign-in form again,
        // whereas Keycloak remembers the browser's session and redirects without asking.
        oidc.MapGet("/protocol/openid-connect/auth", (HttpRequest request) =>
            AuthorizationRequestError(request, realm) ?? LoginPage(request, null));

        oidc.MapPost("/protocol/openid-connect/auth", async (HttpRequest request) =>
        {
            if (AuthorizationRequestError(request, realm) is { } error)
                return error;
            var form = await request.ReadFormAsync();
            var query = request.Query;
            RealmUser? user;
            lock (realm.Sync)
            {
                user = realm.Users.FirstOrDefault(u => u.Enabled && u.Password != null && u.Password == form["password"]
                    && (string.Equals(u.Username, form["username"], StringComparison.OrdinalIgnoreCase)
                        || string.Equals(u.Email, form["username"], StringComparison.OrdinalIgnoreCase)));
            }
            if (user == null)
                return LoginPage(request, "Invalid username or password.");

            string redirectURI = query["redirect_uri"]!;
            var code = tokens.NewCode(new Grant(query["client_id"]!, user.ID, DateTimeOffset.UtcNow.AddMinutes(1), redirectURI,
                query["nonce"], query["code_challenge"], query["scope"]));
            var answer = new Dictionary<string, string?> { ["code"] = code, ["state"] = query["state"] };
            if (query["response_mode"] == "query")
                return Results.Redirect(QueryHelpers.AddQueryString(redirectURI, answer));

            var fields = string.Concat(answer.Where(a => a.Value != null).Select(a => $"<input type=\"hidden\" name=\"{a.Key}\" value=\"{WebUtility.HtmlEncode(a.Value)}\">"));
            return Results.Content($"<!DOCTYPE html><html><body onload=\"document.forms[0].submit()\"><form method=\"post\" action=\"{WebUtility.HtmlEncode(redirectURI)}\">{fields}<noscript><button type=\"submit\">Continue</button></noscript></form></body></html>", "text/html");
        });

        oidc.MapPost("/protocol/openid-connect/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var client = AuthenticateClient(request, form, realm);
            if (client == null)
                return TokenError("invalid_client", "Invalid client or Invalid client credentials", 401);

            RealmUser? user = null;
            Grant? grant = null;
            switch (form["grant_type"].ToString())
            {
                // Any client whose secret matches gets a service token here, whereas Keycloak
                // refuses this grant unless the client has service accounts enabled.
                case "client_credentials":
                    break;
                case "authorization_code":
                    grant = tokens.RedeemCode(form["code"].ToString());
                    if (grant == null || grant.ClientID != client.ClientID || grant.RedirectURI != form["redirect_uri"])
                        return TokenError("invalid_grant", "Code not valid", 400);
                    // The challenge is always checked as S256 and code_challenge_method is never
                    // read, so a plain challenge fails here, though Keycloak also accepts plain.
                    if (grant.CodeChallenge != null && grant.CodeChallenge != WebEncoders.Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString()))))
                        return TokenError("invalid_grant", "PKCE verification failed", 400);
                    break;
                case "refresh_token":
                    grant = tokens.RedeemRefreshToken(form["refresh_token"].ToString());
                    if (grant == null || grant.ClientID != client.ClientID)
                        return TokenError("invalid_grant", "Invalid refresh token", 400);
                    break;
                default:
                    return TokenError("unsupported_grant_type", "Unsupported grant_type", 400);
            }

            lock (realm.Sync)
            {
                if (grant != null)
                {
                    user = realm.User(grant.UserID!);
                    if (user is not { Enabled: true })
                        return TokenError("invalid_grant", "User not found or disabled", 400);
                    // LOGIN is recorded on every code exchange here; Keycloak records LOGIN when
                    // the user signs in, and only when the realm saves user events, which is off
                    // by default.
                    if (grant.RedirectURI != null)
                        realm.Events.Add(new RealmEvent(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), "LOGIN", client.ClientID, user.ID));
                }
                return Results.Json(tokens.Issue(Issuer(request, realm), realm, client, user, grant?.Nonce, grant?.Scope));
            }
        });

        oidc.MapMethods("/protocol/openid-connect/userinfo", ["GET", "POST"], (HttpRequest request) =>
        {
            var grant = BearerGrant(request, tokens);
            lock (realm.Sync)
            {
                if (grant?.UserID == null || realm.User(grant.UserID) is not { } user)
                    return Results.Unauthorized();
                var claims = new JsonObject
                {
                    ["sub"] = user.ID, ["preferred_username"] = user.Username, ["name"] = $"{user.FirstName} {user.LastName}".Trim(),
                    ["given_name"] = user.FirstName, ["family_name"] = user.LastName, ["email"] = user.Email, ["email_verified"] = user.EmailVerified
                };
                return Results.Json(claims);
            }
        });

        oidc.MapGet("/protocol/openid-connect/logout", (HttpRequest request) =>
        {
            var query = request.Query;
            var hint = query["id_token_hint"].ToString();
            var hinted = string.IsNullOrEmpty(hint) ? null : tokens.IDToken(hint);
            RealmClient? client;
            lock (realm.Sync)
                client = realm.Client(hinted?.ClientID ?? query["client_id"].ToString());
            if (client == null)
                return Results.Content("<!DOCTYPE html><p>Missing parameters: id_token_hint</p>", "text/html", statusCode: 400);

            string? redirectURI = query["post_logout_redirect_uri"];
            if (redirectURI != null && !client.AllowsRedirect(redirectURI))
                return Results.Content("<!DOCTYPE html><p>Invalid redirect uri</p>", "text/html", statusCode: 400);
            // Only this client's refresh tokens for the user are dropped, and no confirmation page
            // appears even without a hint; Keycloak ends the whole browser session for every
            // client and asks for confirmation when no id_token_hint is given.
            if (hinted?.UserID != null)
                tokens.EndSession(client.ClientID, hinted.UserID);

            return redirectURI == null
                ? Results.Content("<!DOCTYPE html><p>You are logged out</p>", "text/html")
                : Results.Redirect(QueryHelpers.AddQueryString(redirectURI, new Dictionary<string, string?> { ["state"] = query["state"] }.Where(p => p.Value != null)));
        });
    }

    /// <summary>The client's id and secret from the form or from Basic authentication; null when they do not match.</summary>
    private static RealmClient? AuthenticateClient(HttpRequest request, IFormCollection form, Realm realm)
    {
        string? id = form["client_id"], secret = form["client_secret"];
        var header = request.Headers.Authorization.ToString();
        if (header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())).Split(':', 2);
            (id, secret) = (Uri.UnescapeDataString(pair[0]), Uri.UnescapeDataString(pair.ElementAtOrDefault(1) ?? ""));
        }
        lock (realm.Sync)
            return realm.Client(id) is { } client && client.Secret == secret ? client : null;
    }

    private static IResult? AuthorizationRequestError(HttpRequest request, Realm realm)
    {
        var query = request.Query;
        RealmClient? client;
        lock (realm.Sync)
            client = realm.Client(query["client_id"]);
        if (client == null)
            return Results.Content("<!DOCTYPE html><p>Client not found.</p>", "text/html", statusCode: 400);
        if (!client.AllowsRedirect(query["redirect_uri"].ToString()))
            return Results.Content("<!DOCTYPE html><p>Invalid parameter: redirect_uri</p>", "text/html", statusCode: 400);
        if (query["response_type"] != "code")
            return Results.Content("<!DOCTYPE html><p>Unsupported response type.</p>", "text/html", statusCode: 400);
        return null;
    }

    /// <summary>The login form posts back to the same address, so the authorization request rides along in its query.</summary>
    private static IResult LoginPage(HttpRequest request, string? error)
    {
        var action = WebUtility.HtmlEncode(request.Path + request.QueryString);
        var message = error == null ? "" : $"<p class=\"error\">{WebUtility.HtmlEncode(error)}</p>";
        return Results.Content($"""
            <!DOCTYPE html>
            <html><head><title>Sign in</title></head><body>
            <h1>Sign in</h1>{message}
            <form method="post" action="{action}">
            <label>Username or email <input name="username" autofocus></label>
            <label>Password <input name="password" type="password"></label>
            <button type="submit">Sign in</button>
            </form></body></html>
            """, "text/html");
    }

    private static IResult TokenError(string error, string description, int status) =>
        Results.Json(new JsonObject { ["error"] = error, ["error_description"] = description }, statusCode: status);
}
