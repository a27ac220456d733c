// A stand-in for the identity provider: the admin REST API the library's admin clients call.
// Every answer is read from or written to the in-memory realm.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Keycloak;

internal static class AdminEndpoints
{
    public static void Map(RouteGroupBuilder admin, Realm realm)
    {
        // ---- users
        admin.MapGet("/users", (HttpRequest request) => Locked(realm, () =>
        {
            IEnumerable<RealmUser> users = realm.Users;
            if (request.Query["search"].ToString() is { Length: > 0 } search)
                users = users.Where(u => new[] { u.Username, u.Email, u.FirstName, u.LastName }.Any(f => f?.Contains(search, StringComparison.OrdinalIgnoreCase) == true));
            if (request.Query["email"].ToString() is { Length: > 0 } email)
                // As at the provider, an exact email match is case-sensitive.
                users = request.Query["exact"] == "true"
                    ? users.Where(u => string.Equals(u.Email, email, StringComparison.Ordinal))
                    : users.Where(u => u.Email?.Contains(email, StringComparison.OrdinalIgnoreCase) == true);
            return List(Page(users, request).Select(UserRepresentation));
        }));

        admin.MapPost("/users", async (HttpRequest request) =>
        {
            var body = (await Body(request)).AsObject();
            return Locked(realm, () =>
            {
                var username = body["username"]?.GetValue<string>();
                var email = body["email"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(username))
                    return Error(400, "User name is missing");
                if (realm.Users.Any(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase)))
                    return Error(409, "User exists with same username");
                if (!string.IsNullOrEmpty(email) && realm.Users.Any(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase)))
                    return Error(409, "User exists with same email");

                var user = new RealmUser { Username = username };
                if (realm.Role($"default-roles-{realm.Name}") is { } defaults)
                    user.RealmRoles.Add(defaults.Name);
                Update(user, body);
                realm.Users.Add(user);
                return Created(request, user.ID);
            });
        });

        admin.MapGet("/users/{id}", (string id) => Locked(realm, () =>
            realm.User(id) is { } user ? Results.Json(UserRepresentation(user)) : Error(404, "User not found")));

        admin.MapPut("/users/{id}", async (string id, HttpRequest request) =>
        {
            var body = (await Body(request)).AsObject();
            return Locked(realm, () =>
            {
                if (realm.User(id) is not { } user)
                    return Error(404, "User not found");
                Update(user, body);
                return Results.NoContent();
            });
        });

        admin.MapDelete("/users/{id}", (string id) => Locked(realm, () =>
        {
            if (realm.User(id) is not { } user)
                return Error(404, "User not found");
            realm.Users.Remove(user);
            foreach (var organization in realm.Organizations)
                organization.Members.Remove(id);
            return Results.NoContent();
        }));

        admin.MapGet("/users/{id}/role-mappings/realm", (string id) => Locked(realm, () =>
            realm.User(id) is { } user ? List(user.RealmRoles.Select(realm.Role).OfType<RealmRole>().Select(RoleRepresentation)) : Error(404, "User not found")));

        admin.MapPost("/users/{id}/role-mappings/realm", (string id, HttpRequest request) => ChangeRoles(realm, id, request, (roles, name) => { if (!roles.Contains(name)) roles.Add(name); }));
        admin.MapDelete("/users/{id}/role-mappings/realm", (string id, HttpRequest request) => ChangeRoles(realm, id, request, (roles, name) => roles.Remove(name)));

        admin.MapGet("/users/{id}/groups", (string id) => Locked(realm, () =>
            realm.User(id) is { } user
                ? List(user.Groups.Select(g => new JsonObject { ["id"] = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(g))).ToString(), ["name"] = g, ["path"] = "/" + g }))
                : Error(404, "User not found")));

        admin.MapPut("/users/{id}/reset-password", async (string id, HttpRequest request) =>
        {
            var password = (await Body(request))["value"]?.GetValue<string>() ?? "";
            return Locked(realm, () =>
            {
                if (realm.User(id) is not { } user)
                    return Error(404, "User not found");
                if (password.Length < realm.MinimumPasswordLength)
                    return Results.Json(new JsonObject { ["error"] = "invalidPasswordMinLengthMessage", ["errorMessage"] = $"Invalid password: minimum length {realm.MinimumPasswordLength}." }, statusCode: 400);
                user.Password = password;
                return Results.NoContent();
            });
        });

        // ---- roles
        admin.MapGet("/roles", (HttpRequest request) => Locked(realm, () => List(Page(realm.Roles, request).Select(RoleRepresentation))));

        admin.MapGet("/roles/{name}", (string name) => Locked(realm, () =>
            realm.Role(name) is { } role ? Results.Json(RoleRepresentation(role)) : Error(404, "Could not find role")));

        admin.MapGet("/roles/{name}/users", (string name, HttpRequest request) => Locked(realm, () =>
            realm.Role(name) is null
                ? Error(404, "Could not find role")
                : List(Page(realm.Users.Where(u => u.RealmRoles.Contains(name)), request).Select(UserRepresentation))));

        admin.MapGet("/roles-by-id/{id}", (string id) => Locked(realm, () =>
            realm.RoleByID(id) is { } role ? Results.Json(RoleRepresentation(role)) : Error(404, "Could not find role with id")));

        admin.MapGet("/roles-by-id/{id}/composites/realm", (string id) => Locked(realm, () =>
            realm.RoleByID(id) is { } role
                ? List(role.Composites.Select(realm.Role).OfType<RealmRole>().Select(RoleRepresentation))
                : Error(404, "Could not find role with id")));

        // ---- organizations
        admin.MapGet("/organizations", (HttpRequest request) => Locked(realm, () =>
        {
            var search = request.Query["search"].ToString();
            return List(Page(realm.Organizations.Where(o => o.Name.Contains(search, StringComparison.OrdinalIgnoreCase)), request).Select(OrganizationRepresentation));
        }));

        admin.MapPost("/organizations", async (HttpRequest request) =>
        {
            var body = (await Body(request)).AsObject();
            return Locked(realm, () =>
            {
                var name = body["name"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(name))
                    return Error(400, "Name of organization is missing");
                var alias = body["alias"]?.GetValue<string>() ?? name;
                if (realm.Organizations.Any(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase) || o.Alias == alias))
                    return Error(409, "A organization with the same name already exists.");
                var organization = new RealmOrganization
                {
                    Name = name, Alias = alias, Description = body["description"]?.GetValue<string>(),
                    Enabled = body["enabled"]?.GetValue<bool>() ?? true
                };
                realm.Organizations.Add(organization);
                return Created(request, organization.ID);
            });
        });

        admin.MapDelete("/organizations/{id}", (string id) => Locked(realm, () =>
            realm.Organization(id) is { } organization && realm.Organizations.Remove(organization) ? Results.NoContent() : Error(404, "Organization not found")));

        admin.MapGet("/organizations/{id}/members", (string id, HttpRequest request) => Locked(realm, () =>
            realm.Organization(id) is { } organization
                ? List(Page(organization.Members.Select(realm.User).OfType<RealmUser>(), request).Select(UserRepresentation))
                : Error(404, "Organization not found")));

        admin.MapPost("/organizations/{id}/members", async (string id, HttpRequest request) =>
        {
            var userID = (await Body(request)).GetValue<string>();
            return Locked(realm, () =>
            {
                if (realm.Organization(id) is not { } organization)
                    return Error(404, "Organization not found");
                if (realm.User(userID) is null)
                    return Error(404, "User does not exist");
                if (organization.Members.Contains(userID))
                    return Error(409, "User is already a member of the organization.");
                organization.Members.Add(userID);
                return Created(request, userID);
            });
        });

        admin.MapGet("/organizations/{id}/members/{userID}", (string id, string userID) => Locked(realm, () =>
            realm.Organization(id)?.Members.Contains(userID) == true && realm.User(userID) is { } user
                ? Results.Json(UserRepresentation(user))
                : Error(404, "Not a member of the organization")));

        admin.MapDelete("/organizations/{id}/members/{userID}", (string id, string userID) => Locked(realm, () =>
            realm.Organization(id)?.Members.Remove(userID) == true ? Results.NoContent() : Error(404, "Not a member of the organization")));

        // ---- events, newest first
        admin.MapGet("/events", (HttpRequest request) => Locked(realm, () =>
        {
            var type = request.Query["type"].ToString();
            var user = request.Query["user"].ToString();
            var events = Enumerable.Reverse(realm.Events)
                .Where(e => (type.Length == 0 || e.Type == type) && (user.Length == 0 || e.UserID == user));
            return List(Page(events, request).Select(e => new JsonObject
            {
                ["time"] = e.Time, ["type"] = e.Type, ["realmId"] = realm.Name, ["clientId"] = e.ClientID, ["userId"] = e.UserID
            }));
        }));
    }

    /// <summary>Fields present in the body replace the user's; attributes replace the whole map.</summary>
    private static void Update(RealmUser user, JsonObject body)
    {
        if (body["username"] is { } username) user.Username = username.GetValue<string>();
        if (body.ContainsKey("email")) user.Email = body["email"]?.GetValue<string>();
        if (body.ContainsKey("firstName")) user.FirstName = body["firstName"]?.GetValue<string>();
        if (body.ContainsKey("lastName")) user.LastName = body["lastName"]?.GetValue<string>();
        if (body["enabled"] is { } enabled) user.Enabled = enabled.GetValue<bool>();
        if (body["emailVerified"] is { } emailVerified) user.EmailVerified = emailVerified.GetValue<bool>();
        if (body["attributes"] is JsonObject attributes)
            user.Attributes = attributes.ToDictionary(a => a.Key, a => a.Value!.AsArray().Select(v => v!.GetValue<string>()).ToList());
    }

    private static async Task<IResult> ChangeRoles(Realm realm, string id, HttpRequest request, Action<List<string>, string> change)
    {
        var requested = (await Body(request)).AsArray();
        return Locked(realm, () =>
        {
            if (realm.User(id) is not { } user)
                return Error(404, "User not found");
            var roles = requested.Select(r => realm.RoleByID(r?["id"]?.GetValue<string>() ?? "") ?? realm.Role(r?["name"]?.GetValue<string>() ?? "")).ToList();
            if (roles.Any(r => r == null))
                return Error(404, "Role not found");
            foreach (var role in roles)
                change(user.RealmRoles, role!.Name);
            return Results.NoContent();
        });
    }

    private static JsonObject UserRepresentation(RealmUser user) => new()
    {
        ["id"] = user.ID, ["username"] = user.Username, ["email"] = user.Email,
        ["firstName"] = user.FirstName, ["lastName"] = user.LastName,
        ["enabled"] = user.Enabled, ["emailVerified"] = user.EmailVerified, ["createdTimestamp"] = user.CreatedTimestamp,
        ["attributes"] = new JsonObject(user.Attributes.Select(a => KeyValuePair.Create(a.Key, (JsonNode?)new JsonArray(a.Value.Select(v => (JsonNode)JsonValue.Create(v)!).ToArray()))))
    };

    private static JsonObject RoleRepresentation(RealmRole role) => new()
    {
        ["id"] = role.ID, ["name"] = role.Name, ["description"] = role.Description,
        ["composite"] = role.Composites.Count > 0, ["clientRole"] = false
    };

    private static JsonObject OrganizationRepresentation(RealmOrganization organization) => new()
    {
        ["id"] = organization.ID, ["name"] = organization.Name, ["alias"] = organization.Alias,
        ["description"] = organization.Description, ["enabled"] = organization.Enabled
    };

    /// <summary>first is the offset and max the page size; without max every item from first on.</summary>
    private static IEnumerable<T> Page<T>(IEnumerable<T> items, HttpRequest request)
    {
        var first = int.TryParse(request.Query["first"], out var f) ? Math.Max(f, 0) : 0;
        return int.TryParse(request.Query["max"], out var max) && max >= 0 ? items.Skip(first).Take(max) : items.Skip(first);
    }

    private static IResult List(IEnumerable<JsonObject> items) => Results.Json(new JsonArray(items.ToArray<JsonNode>()));

    /// <summary>201 naming the new item's address: the request's address and the item's ID.</summary>
    private static IResult Created(HttpRequest request, string id) =>
        Results.Created($"{request.Scheme}://{request.Host}{request.PathBase}{request.Path}/{id}", null);

    private static IResult Error(int status, string message) =>
        Results.Json(new JsonObject { ["errorMessage"] = message }, statusCode: status);

    private static IResult Locked(Realm realm, Func<IResult> read)
    {
        lock (realm.Sync) return read();
    }

    private static async Task<JsonNode> Body(HttpRequest request) =>
        await JsonNode.ParseAsync(request.Body) ?? new JsonObject();
}
