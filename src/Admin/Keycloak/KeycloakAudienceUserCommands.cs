/*
 * Creates or extends a user's access to an audience through the Keycloak admin API. It first looks
 * up a realm role and the tenant's Organization, then creates the user if needed, adds them as an
 * Organization member and grants the role. Both lookups finish before any write. AddAudienceUser
 * deletes a newly created account when a later step fails, and reports whether that deletion
 * worked. Each HTTP write goes through Send, which turns transport exceptions into a 503 response,
 * so every step reports failure as a status, null or false rather than an exception.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using TELTATRO.Common.Logging;
using TELTATRO.Identity.Client.Admin.Model;
using TELTATRO.Identity.Client.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TELTATRO.Identity.Client.Admin.Keycloak;

/// <inheritdoc />
public class KeycloakAudienceUserCommands : IIdentityAudienceUserCommands
{
    private HttpClient _client;
    private readonly string _baseURL;
    private IErrorLogger _errorLogger;

    public KeycloakAudienceUserCommands(HttpClient client, OIDCConfiguration config, IErrorLogger errorLogger)
    {
        _client = client;
        _errorLogger = errorLogger;
        // The admin API base URL is computed once here, and each endpoint below is built from it
        // by KeycloakAdminURLBuilder.
        _baseURL = config.GetAdminAPIBaseURL();
    }

    /// <inheritdoc />
    public async Task<AudienceUserResult> AddAudienceUser(AudienceUserRequest request)
    {
        // Both lookups finish before anything is written, so a missing role or Organization
        // returns early with no account created and the third value false.
        var (role, organizationID) = await Resolve(request.AudienceRoleName, request.TenantCode);
        if (role == null) return new(AudienceUserOutcome.RoleGrantFailed, null, false);
        if (organizationID == null) return new(AudienceUserOutcome.TeamMembershipFailed, null, false);

        var created = await CreateUser(request.User);
        // AccountAlreadyExists and UserCreationFailed pass straight through, since no account was made
        // and nothing needs deleting.
        if (created.Outcome != AudienceUserOutcome.Created) return created;
        var user = created.User!;

        // Membership is added before the role grant. If either step fails, the new account is
        // deleted and the caller gets the failed step plus whether the deletion succeeded.
        if (!await AddMember(user.ID, organizationID))
            return await DeleteAfterFailure(AudienceUserOutcome.TeamMembershipFailed, user);
        if (!await GrantRole(user.ID, role))
            return await DeleteAfterFailure(AudienceUserOutcome.RoleGrantFailed, user);

        return created;
    }

    /// <inheritdoc />
    public async Task<AudienceGrantOutcome> GrantAudience(string userID, string audienceRoleName, string tenantCode)
    {
        // Unlike AddAudienceUser, this works on an existing user and undoes nothing: if the role
        // grant fails after membership was added, the membership stays.
        var (role, organizationID) = await Resolve(audienceRoleName, tenantCode);
        if (role == null) return AudienceGrantOutcome.RoleGrantFailed;
        if (organizationID == null) return AudienceGrantOutcome.MembershipFailed;

        if (!await AddMember(userID, organizationID)) return AudienceGrantOutcome.MembershipFailed;
        if (!await GrantRole(userID, role)) return AudienceGrantOutcome.RoleGrantFailed;
        return AudienceGrantOutcome.Granted;
    }

    // tenant must resolve before any write — otherwise a bad tenant code
    // strands an orphan user whose sign-in is structurally denied.
    async Task<(IdentityRole? Role, string? OrganizationID)> Resolve(string roleName, string? tenantCode)
        => (await FindRole(roleName), await FindOrganizationID(tenantCode!));

    /// <summary>
    /// Returns null, after logging, on a non-success status or a transport failure; missing id or
    /// name fields become empty strings.
    /// </summary>
    async Task<IdentityRole?> FindRole(string roleName)
    {
        try
        {
            using var response = await _client.GetAsync(KeycloakAdminURLBuilder.Role(_baseURL, roleName));
            if (!response.IsSuccessStatusCode)
            {
                _errorLogger.AddToErrorLog($"Keycloak audience role '{roleName}' lookup failed: {response.StatusCode}");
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
        catch (Exception exception) when (IsTransportFailure(exception))
        {
            _errorLogger.AddToErrorLog($"Keycloak audience role '{roleName}' lookup failed: {exception.Message}");
            return null;
        }
    }

    async Task<string?> FindOrganizationID(string tenantCode)
    {
        try
        {
            // A 403 from the search throws HttpRequestException from EnsureSuccessStatusCode,
            // which the filter below catches, so here it is logged and reported as an unresolved
            // tenant.
            return await KeycloakOrganizationQueries.FindOrganizationID(_client, _baseURL, _errorLogger, tenantCode);
        }
        catch (Exception exception) when (IsTransportFailure(exception))
        {
            _errorLogger.AddToErrorLog($"Keycloak audience organization '{tenantCode}' lookup failed: {exception.Message}");
            return null;
        }
    }

    /// <summary>
    /// Posts a new enabled, unverified user and maps the response: 409 becomes
    /// AccountAlreadyExists, and any other failure becomes UserCreationFailed, including the 503
    /// that Send makes for transport errors.
    /// </summary>
    async Task<AudienceUserResult> CreateUser(UserRecord user)
    {
        // A blank UserName falls back to the email as the Keycloak username, and null first and
        // last names are sent as empty strings.
        JObject body = new JObject
        {
            ["username"] = string.IsNullOrWhiteSpace(user.UserName) ? user.Email : user.UserName,
            ["email"] = user.Email,
            ["firstName"] = user.FirstName ?? "",
            ["lastName"] = user.LastName ?? "",
            ["enabled"] = true,
            ["emailVerified"] = false
        };

        using HttpResponseMessage response = await Send(_client.PostAsync(KeycloakAdminURLBuilder.Users(_baseURL), Json(body)));
        if (response.StatusCode == HttpStatusCode.Conflict)
            return new(AudienceUserOutcome.AccountAlreadyExists, null, false);
        if (!response.IsSuccessStatusCode)
        {
            _errorLogger.AddToErrorLog($"Keycloak audience user creation failed: {response.StatusCode} — {await response.Content.ReadAsStringAsync()}");
            return new(AudienceUserOutcome.UserCreationFailed, null, false);
        }

        // Keycloak names the new user in the Location header; with no
        // client-supplied UUID the ID is the only handle for rollback. An
        // unreadable or missing ID cannot be rolled back, so a created
        // account cannot be reported without one.
        string? id = response.Headers.Location?.ToString().Split('/').LastOrDefault();
        // The ID is the last path segment, so a Location ending in /users/abc-123 gives abc-123; a
        // missing header gives null and a trailing slash gives an empty string.
        if (string.IsNullOrEmpty(id))
        {
            _errorLogger.AddToErrorLog("Keycloak audience user creation: the response named no created user");
            return new(AudienceUserOutcome.UserCreationFailed, null, false);
        }

        // The returned record echoes the request with the new ID and Enabled set; it is not read
        // back from Keycloak.
        return new(AudienceUserOutcome.Created, new UserRecord
        {
            ID = id,
            UserName = user.UserName,
            Email = user.Email,
            FirstName = user.FirstName,
            LastName = user.LastName,
            Enabled = true
        }, false);
    }

    async Task<bool> GrantRole(string userID, IdentityRole role)
    {
        // The role-mapping endpoint takes an array of role representations, and this
        // single-element array grants just this one role.
        JArray body = new JArray(new JObject
        {
            ["id"] = role.ID,
            ["name"] = role.Name
        });

        using HttpResponseMessage response = await Send(_client.PostAsync(KeycloakAdminURLBuilder.UserRealmRoleMappings(_baseURL, userID), Json(body)));
        if (response.IsSuccessStatusCode) return true;
        _errorLogger.AddToErrorLog($"Keycloak audience role grant failed: {response.StatusCode} — {await response.Content.ReadAsStringAsync()}");
        return false;
    }

    async Task<bool> AddMember(string userID, string organizationID)
    {
        using HttpResponseMessage response = await Send(_client.PostAsync(KeycloakAdminURLBuilder.OrganizationMembers(_baseURL, organizationID), Json(JToken.FromObject(userID))));
        // A 409 conflict is treated the same as success; the body is the user ID serialized as a
        // JSON string.
        if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.Conflict) return true;
        _errorLogger.AddToErrorLog($"Keycloak audience membership failed: {response.StatusCode} — {await response.Content.ReadAsStringAsync()}");
        return false;
    }

    // a failed step must not strand an orphan account beyond what the caller
    // is told — partial Keycloak state must not survive the covered scope
    async Task<AudienceUserResult> DeleteAfterFailure(AudienceUserOutcome failedStep, UserRecord user)
    {
        using HttpResponseMessage response = await Send(_client.DeleteAsync(KeycloakAdminURLBuilder.User(_baseURL, user.ID)));
        // After a successful deletion no user is returned and the third value is true. If deletion
        // fails, the orphaned user is returned with false so the caller still holds its ID.
        if (response.IsSuccessStatusCode) return new(failedStep, null, true);
        _errorLogger.AddToErrorLog($"Keycloak audience cleanup could not delete user {user.ID}: {response.StatusCode}");
        return new(failedStep, user, false);
    }

    /// <summary>
    /// Takes a call the caller has already started. Only HttpRequestException and
    /// TaskCanceledException, which HttpClient also raises on timeout, become a synthetic 503;
    /// other exceptions propagate.
    /// </summary>
    async Task<HttpResponseMessage> Send(Task<HttpResponseMessage> call)
    {
        try
        {
            return await call;
        }
        catch (Exception exception) when (IsTransportFailure(exception))
        {
            _errorLogger.AddToErrorLog($"Keycloak audience request failed: {exception.Message}");
            return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
        }
    }

    static bool IsTransportFailure(Exception exception)
        => exception is HttpRequestException or TaskCanceledException;

    /// <summary>
    /// Serializes compactly as UTF-8 with an application/json content type, for every POST body
    /// here.
    /// </summary>
    static StringContent Json(JToken body)
        => new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
}
