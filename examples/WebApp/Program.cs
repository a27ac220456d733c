using System.Net;
using TELTATRO.Common.Logging;
using TELTATRO.Common.SessionState;
using TELTATRO.Common.Tenancy;
using TELTATRO.Identity.Client.Admin;
using TELTATRO.Identity.Client.Configuration;
using TELTATRO.Identity.Client.Extensions;
using TELTATRO.Identity.Client.SignInRefusal;
using TELTATRO.Identity.Client.StartupExtensions;
using TELTATRO.Identity.Client.Tenancy;
using WebApp;

// An example web app signing in against the identity-provider stand-in (stubs/Keycloak).
var builder = WebApplication.CreateBuilder(args);

builder.Services.AddSingleton<IErrorLogger, ConsoleErrorLogger>();
builder.Services.AddSingleton<ITenantCatalog, AppSettingsTenantCatalog>();
builder.Services.AddScoped<IUserSessionState, SessionUserState>();
builder.Services.AddDistributedMemoryCache();
builder.Services.AddSession();

var oidc = builder.Configuration.GetSection("OIDC").Get<OIDCConfiguration>()!;
builder.Services.AddB3WebAuthentication(oidc);
builder.Services.AddB3IdentityAdmin();
builder.Services.AddB3SignInRefusal(builder.Configuration.GetSection("SignInRefusal").Get<SignInRefusalOptions>()!);

var app = builder.Build();

app.UseSession();
app.UseAuthentication();
app.UseB3AudienceGate();
app.UseAuthorization();
app.MapB3SignInRefusal();

app.MapGet("/", (HttpContext context) => Results.Content($"""
    <!DOCTYPE html><html><body>
    <h1>Signed in as {Encode(context.User.GetUserDisplayName())}</h1>
    <p>User ID: {Encode(context.User.GetUserID())}</p>
    <p>Tenant: {Encode(context.User.GetTenantName())} (data store {Encode(context.Session.GetString("DataStore"))})</p>
    <p>Roles: {Encode(string.Join(", ", context.User.FindAll("role").Select(c => c.Value)))}</p>
    <p><a href="/users">Users</a></p>
    </body></html>
    """, "text/html")).RequireAuthorization();

app.MapGet("/users", async (string? search, IIdentityUserQueries users) => Results.Content($"""
    <!DOCTYPE html><html><body>
    <form><input name="search" value="{Encode(search)}"><button>Search</button></form>
    <ul>{string.Concat((await users.GetUsers(search)).Select(u => $"<li>{Encode(u.UserName)} ({Encode(u.Email)})</li>"))}</ul>
    </body></html>
    """, "text/html")).RequireAuthorization();

app.Run();

static string Encode(string? value) => WebUtility.HtmlEncode(value ?? "");
