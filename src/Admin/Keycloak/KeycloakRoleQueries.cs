/*
 * Reads realm roles and their holders from the Keycloak admin API. GetRoles lists roles,
 * optionally dropping Keycloak's default ${role_*} roles. GetRoleUsers resolves a role by ID, then
 * pages through its holders by role name and filters them in memory. GetCompositeRoleContents
 * walks each requested composite role's tree breadth-first, reading several trees in parallel.
 * Failures in listings are logged and thrown through EnsureSuccess, while role lookup by ID
 * returns null for any failure status except 403.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.RegularExpressions;
using TELTATRO.Common.Logging;
using TELTATRO.Identity.Client.Admin.Model;
using TELTATRO.Identity.Client.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TELTATRO.Identity.Client.Admin.Keycloak;

/// <inheritdoc />
public partial class KeycloakRoleQueries : IIdentityRoleQueries, IIdentityCompositeRoleQueries
{
    // bounds fan-out so a wide composite or many role holders cannot flood the server
    private const int MaxConcurrentRoleRequests = 8;

    /// <inheritdoc />
    public async Task<IdentityRole[]> GetRoles()
    {
        // The public list always excludes the default roles.
        return await GetRoles(includeDefaultRoles: false);
    }

    // raw realm roles; includeDefaultRoles=false drops Keycloak's auto-created
    // ${role_*} defaults
    internal async Task<IdentityRole[]> GetRoles(bool includeDefaultRoles)
    {
        var url = KeycloakAdminURLBuilder.Roles(_baseURL);

        using var response = await _client.GetAsync(url);
        var responseContent = await response.Content.ReadAsStringAsync();
        // The body is read before the status check so EnsureSuccess can log and throw with it.
        EnsureSuccess(response, responseContent, "GetRoles");
        var items = JsonConvert.DeserializeObject<JArray>(responseContent) ?? new JArray();

        IEnumerable<IdentityRole> roles = items.Select(r => new IdentityRole
        {
            ID = r.Value<string>("id") ?? "",
            Name = r.Value<string>("name") ?? "",
            Description = r.Value<string>("description")
        });

        // Filtering is deferred, and ToArray below runs the mapping and the filter in one pass.
        if (!includeDefaultRoles) roles = FilterDefaultKeycloakRoles(roles);

        return roles.ToArray();
    }

    /// <summary>Drops Keycloak's auto-created <c>${role_*}</c> default roles.</summary>
    internal static IEnumerable<IdentityRole> FilterDefaultKeycloakRoles(IEnumerable<IdentityRole> roles)
        => roles.Where(ir => string.IsNullOrWhiteSpace(ir.Description) || !DefaultRoleRegex().IsMatch(ir.Description!));

    /// <summary>
    /// Matches a whole description such as ${role_offline-access}; the filter above always keeps a
    /// role with a blank description.
    /// </summary>
    [GeneratedRegex(@"^\$\{role_[^}]+\}$", RegexOptions.Compiled)]
    private static partial Regex DefaultRoleRegex();

    private readonly HttpClient _client;
    private readonly OIDCConfiguration _config;
    private readonly IErrorLogger _errorLogger;
    private readonly IIdentityUserQueries _userQueries;
    private readonly string _baseURL;

    public KeycloakRoleQueries(HttpClient client, OIDCConfiguration config, IErrorLogger errorLogger, IIdentityUserQueries userQueries)
    {
        _client = client;
        _config = config;
        _errorLogger = errorLogger;
        _userQueries = userQueries;
        _baseURL = config.GetAdminAPIBaseURL();
    }

    /// <inheritdoc />
    public async Task<string> GetUserRolesCSV(string userID)
    {
        var roles = await _userQueries.GetUserRoles(userID);
        // Joins names with a comma and space, so admin and viewer give "admin, viewer", and no
        // roles give an empty string.
        return string.Join(", ", roles.Select(r => r.Name));
    }

    /// <inheritdoc />
    public async Task<UserRecord[]> GetRoleUsers(string roleID, string? searchText = null)
    {
        // The holders endpoint is addressed by role name, so the role is looked up by ID first. An
        // unknown ID yields no users, while a 403 throws.
        IdentityRole? role = await GetRoleByID(_client, _baseURL, roleID);
        if (role == null) return Array.Empty<UserRecord>();

        List<JToken> holders = new();
        const int pageSize = 100;
        int first = 0;
        while (true)
        {
            var url = KeycloakAdminURLBuilder.RoleUsers(_baseURL, role.Name, first, pageSize);
            using var response = await _client.GetAsync(url);
            var content = await response.Content.ReadAsStringAsync();
            EnsureSuccess(response, content, "GetRoleUsers");
            JArray page = JsonConvert.DeserializeObject<JArray>(content) ?? new JArray();
            holders.AddRange(page);
            // A short page ends the loop; with exactly 200 holders, a third request returns an
            // empty page and stops it.
            if (page.Count < pageSize) break;
            first += pageSize;
        }

        UserRecord[] users = holders.Select(KeycloakUserQueries.MapUserRecord).ToArray();

        // The search runs in memory after every page is loaded, as a case-insensitive substring
        // match on username or email.
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            users = users.Where(u =>
                     (u.UserName?.Contains(searchText, StringComparison.OrdinalIgnoreCase) ?? false)
                  || (u.Email?.Contains(searchText, StringComparison.OrdinalIgnoreCase) ?? false))
                .ToArray();
        }

        return users;
    }

    /// <inheritdoc />
    public async Task<IDictionary<string, IdentityRole[]>> GetCompositeRoleContents(string[] roleIDs)
    {
        var result = new ConcurrentDictionary<string, IdentityRole[]>();

        // Duplicate IDs are read once and at most eight requests run at a time. The concurrent
        // dictionary takes the parallel writes, and an exception from any tree faults the whole
        // call.
        await Parallel.ForEachAsync(roleIDs.Distinct(),
            new ParallelOptions { MaxDegreeOfParallelism = MaxConcurrentRoleRequests },
            async (roleID, _) => result[roleID] = await ReadCompositeTree(roleID));

        return result;
    }

    private async Task<IdentityRole[]> ReadCompositeTree(string rootRoleID)
    {
        // The root is marked visited up front, so a cycle leading back to it is not listed as its
        // own content.
        var visited = new HashSet<string> { rootRoleID };
        var contents = new List<IdentityRole>();
        var pending = new Queue<string>(new[] { rootRoleID });

        while (pending.Count > 0)
        {
            foreach (var (child, isComposite) in await GetDirectRealmComposites(pending.Dequeue()))
            {
                // Each role is listed once even when several parents include it, and only
                // composite children are queued for their own lookup. For A containing composite B
                // and C, with B containing C and D, the result is B, C, D.
                if (!visited.Add(child.ID)) continue;

                contents.Add(child);
                if (isComposite) pending.Enqueue(child.ID);
            }
        }

        return contents.ToArray();
    }

    private async Task<(IdentityRole Role, bool IsComposite)[]> GetDirectRealmComposites(string roleID)
    {
        using var response = await _client.GetAsync(KeycloakAdminURLBuilder.RoleRealmComposites(_baseURL, roleID));
        var responseContent = await response.Content.ReadAsStringAsync();
        EnsureSuccess(response, responseContent, "GetCompositeRoleContents");
        JArray items = JsonConvert.DeserializeObject<JArray>(responseContent) ?? new JArray();
        // A missing composite flag is read as false, so that role is not expanded.
        return items.Select(r => (
            new IdentityRole
            {
                ID = r.Value<string>("id") ?? "",
                Name = r.Value<string>("name") ?? "",
                Description = r.Value<string>("description")
            },
            r.Value<bool?>("composite") ?? false
        )).ToArray();
    }

    // realm-scoped only — client roles are intentionally excluded
    internal static async Task<IdentityRole?> GetRoleByID(HttpClient client, string baseURL, string roleID)
    {
        var url = KeycloakAdminURLBuilder.RoleByID(baseURL, roleID);
        using var response = await client.GetAsync(url);
        // Unlike EnsureSuccess, only a 403 throws here; any other failure status returns null
        // without logging.
        if (!response.IsSuccessStatusCode)
        {
            // 403 = configuration gap, not absence — fail fast instead of returning empty
            if (response.StatusCode == HttpStatusCode.Forbidden)
                response.EnsureSuccessStatusCode();

            return null;
        }

        JObject role = JObject.Parse(await response.Content.ReadAsStringAsync());
        return new IdentityRole
        {
            ID = role.Value<string>("id") ?? "",
            Name = role.Value<string>("name") ?? "",
            Description = role.Value<string>("description")
        };
    }

    private void EnsureSuccess(HttpResponseMessage response, string content, string operation)
    {
        // Logs before throwing, so the failure is recorded even if a caller swallows the
        // exception.
        if (!response.IsSuccessStatusCode)
        {
            _errorLogger.AddToErrorLog($"Keycloak admin {operation} failed: {response.StatusCode} — {content}");

            throw new HttpRequestException($"Keycloak admin {operation} failed with status {response.StatusCode}: {content}");
        }
    }
}
