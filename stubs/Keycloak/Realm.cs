// A stand-in for the identity provider: the realm it serves, loaded from realm.json and kept in memory.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Keycloak;

public sealed class Realm
{
    public string Name { get; set; } = "";
    public int MinimumPasswordLength { get; set; } = 8;
    /// <summary>Seconds an access token lives.</summary>
    public int AccessTokenLifespan { get; set; } = 300;
    public List<RealmClient> Clients { get; set; } = [];
    public List<RealmUser> Users { get; set; } = [];
    public List<RealmRole> Roles { get; set; } = [];
    public List<RealmOrganization> Organizations { get; set; } = [];
    /// <summary>
    /// Events and every other change live only in memory and are lost when the process stops,
    /// whereas Keycloak keeps them in its database.
    /// </summary>
    [JsonIgnore] public List<RealmEvent> Events { get; } = [];

    /// <summary>Every read and write of the realm holds this lock.</summary>
    [JsonIgnore] public object Sync { get; } = new();

    public static Realm Load(string path)
    {
        var realm = JsonSerializer.Deserialize<Realm>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidDataException("Empty realm file " + path);
        // The file names organization members by username; the realm keeps their IDs.
        foreach (var organization in realm.Organizations)
            organization.Members = organization.Members.Select(name => realm.Users.First(u => u.Username == name).ID).ToList();
        return realm;
    }

    public RealmClient? Client(string? id) => Clients.FirstOrDefault(c => c.ClientID == id);
    public RealmUser? User(string id) => Users.FirstOrDefault(u => u.ID == id);
    public RealmRole? Role(string name) => Roles.FirstOrDefault(r => r.Name == name);
    public RealmRole? RoleByID(string id) => Roles.FirstOrDefault(r => r.ID == id);
    public RealmOrganization? Organization(string id) => Organizations.FirstOrDefault(o => o.ID == id);

    /// <summary>The user's roles with every composite expanded.</summary>
    public IEnumerable<string> EffectiveRoles(RealmUser user)
    {
        var found = new HashSet<string>();
        var pending = new Stack<string>(user.RealmRoles);
        while (pending.Count > 0)
        {
            var name = pending.Pop();
            if (!found.Add(name)) continue;
            foreach (var child in Role(name)?.Composites ?? []) pending.Push(child);
        }
        return found;
    }
}

public sealed class RealmClient
{
    public string ClientID { get; set; } = "";
    public string Secret { get; set; } = "";
    /// <summary>Exact addresses, or prefixes ending in "*".</summary>
    public List<string> RedirectURIs { get; set; } = [];
    public bool AdminAPI { get; set; }
    /// <summary>Client IDs its access tokens name as audience beside "account", as the provider's audience mappers add them.</summary>
    public List<string> Audience { get; set; } = [];

    public bool AllowsRedirect(string uri) => RedirectURIs.Any(pattern =>
        pattern.EndsWith('*') ? uri.StartsWith(pattern[..^1], StringComparison.Ordinal) : uri == pattern);
}

public sealed class RealmUser
{
    public string ID { get; set; } = Guid.NewGuid().ToString();
    public string Username { get; set; } = "";
    public string? Password { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Email { get; set; }
    public bool Enabled { get; set; } = true;
    public bool EmailVerified { get; set; }
    public long CreatedTimestamp { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public Dictionary<string, List<string>> Attributes { get; set; } = [];
    public List<string> RealmRoles { get; set; } = [];
    public List<string> Groups { get; set; } = [];
}

public sealed class RealmRole
{
    public string ID { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public List<string> Composites { get; set; } = [];
}

public sealed class RealmOrganization
{
    public string ID { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string? Alias { get; set; }
    public string? Description { get; set; }
    public bool Enabled { get; set; } = true;
    public List<string> Members { get; set; } = [];
}

public sealed record RealmEvent(long Time, string Type, string ClientID, string UserID);
