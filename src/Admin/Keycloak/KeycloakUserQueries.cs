/*
 * Wraps Keycloak admin API reads about users: listing and search, tenant membership through
 * organizations, single-user detail, attributes exposed as claims, realm role mappings, the tenant
 * lookup and lock state. Responses are parsed with Newtonsoft into JArray or JObject and mapped by
 * MapUserRecord or MapUserDetail. MapUserRecord is internal static so the directory queries can
 * reuse it. The two batch methods fan per-user calls out with a capped degree of parallelism and
 * turn each user's failure into a logged default, so one failure does not fail the batch.
 * Non-success responses elsewhere are logged and thrown by EnsureSuccess.
 */
using TELTATRO.Common.Logging;
using TELTATRO.Identity.Client.Admin.Model;
using TELTATRO.Identity.Client.Configuration;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TELTATRO.Identity.Client.Admin.Keycloak
{
    public class KeycloakUserQueries : IIdentityUserQueries
    {
        private readonly HttpClient _client;
        private readonly IErrorLogger _errorLogger;
        private readonly string _baseURL;
        /// <summary>
        /// Caps the number of concurrent per-user requests in GetRolesByUsers and
        /// GetIsLockedStateByUsers.
        /// </summary>
        private const int MaxConcurrentUserRequests = 8;

        public KeycloakUserQueries(HttpClient client, OIDCConfiguration config, IErrorLogger errorLogger)
        {
            _client = client;
            _errorLogger = errorLogger;
            _baseURL = config.GetAdminAPIBaseURL();
        }

        /// <summary>
        /// Reads only the first page, at offset 0, with no further paging. A null or whitespace
        /// searchText lists users instead of searching.
        /// </summary>
        public async Task<UserRecord[]> GetUsers(string? searchText = "", int pageSize = 100)
        {
            var url = string.IsNullOrWhiteSpace(searchText)
                ? KeycloakAdminURLBuilder.Users(_baseURL, 0, pageSize)
                : KeycloakAdminURLBuilder.UsersSearch(_baseURL, searchText, 0, pageSize);

            var response = await _client.GetAsync(url);
            try
            {
                var content = await response.Content.ReadAsStringAsync();
                EnsureSuccess(response, content, nameof(GetUsers));
                var users = JsonConvert.DeserializeObject<JArray>(content) ?? new JArray();
                return users.Select(u => MapUserRecord(u)).ToArray();
            }
            finally
            {
                response?.Dispose();
            }
        }

        /// <summary>
        /// The tenant's members are read from its organization's members endpoint, page by page,
        /// until a short or empty page is returned.
        /// </summary>
        public async Task<UserRecord[]> GetUserListForTenant(string tenantCode)
        {
            // An unknown tenant yields an empty array rather than an error.
            var orgID = await KeycloakOrganizationQueries.FindOrganizationID(_client, _baseURL, _errorLogger, tenantCode);
            if (orgID == null)
                return Array.Empty<UserRecord>();

            const int pageSize = 100;
            var result = new List<UserRecord>();
            var first = 0;
            while (true)
            {
                var url = KeycloakAdminURLBuilder.OrganizationMembers(_baseURL, orgID, first, pageSize);
                // The using declaration sits in the loop body, so each page's response is disposed
                // at the end of its iteration.
                using var response = await _client.GetAsync(url);
                var content = await response.Content.ReadAsStringAsync();
                EnsureSuccess(response, content, nameof(GetUserListForTenant));

                var page = JsonConvert.DeserializeObject<JArray>(content) ?? new JArray();
                // With exactly 200 members, the third request returns an empty page and the loop
                // stops here. With 250 members, the pages hold 100, 100 and 50, and the short page
                // stops the loop below.
                if (page.Count == 0)
                    break;
                result.AddRange(page.Select(MapUserRecord));
                if (page.Count < pageSize)
                    break;
                first += pageSize;
            }

            return result.ToArray();
        }

        public async Task<UserDetail> GetUser(string userID)
        {
            var url = KeycloakAdminURLBuilder.User(_baseURL, userID);
            var response = await _client.GetAsync(url);
            try
            {
                var content = await response.Content.ReadAsStringAsync();
                EnsureSuccess(response, content, nameof(GetUser));
                // JObject.Parse throws if the body is not a JSON object.
                return MapUserDetail(JObject.Parse(content));
            }
            finally
            {
                response?.Dispose();
            }
        }

        public async Task<IdentityClaim[]> GetUserClaims(string userID)
        {
            // User attributes are returned as claims, in the same shape as other providers.
            var user = await GetUser(userID);
            var claims = new List<IdentityClaim>();
            // Claim IDs are numbered from 0 on each call in the order the attributes enumerate, so
            // they are not stable identifiers. For example, a: [x, y] and b: [z] give claims 0, 1
            // and 2.
            var id = 0;
            foreach (var (key, values) in user.Attributes)
            {
                foreach (var value in values)
                    claims.Add(new IdentityClaim { ClaimID = id++, UserID = userID, ClaimType = key, ClaimValue = value });
            }
            return claims.ToArray();
        }

        /// <summary>
        /// The public overload always filters out the default Keycloak roles.
        /// </summary>
        public async Task<IdentityRole[]> GetUserRoles(string userID)
        {
            return await GetUserRoles(userID, includeDefaultRoles: false);
        }

        internal async Task<IdentityRole[]> GetUserRoles(string userID, bool includeDefaultRoles)
        {
            var url = KeycloakAdminURLBuilder.UserRealmRoleMappings(_baseURL, userID);
            var response = await _client.GetAsync(url);
            try
            {
                var content = await response.Content.ReadAsStringAsync();
                EnsureSuccess(response, content, nameof(GetUserRoles));

                var roles = JsonConvert.DeserializeObject<JArray>(content) ?? new JArray();
                // The projection is lazy, so any default-role filter is applied before ToArray
                // runs it. A missing id or name becomes an empty string.
                var rolesForUser = roles.Select(r => new IdentityRole
                {
                    ID = r.Value<string>("id") ?? "",
                    Name = r.Value<string>("name") ?? "",
                    Description = r.Value<string>("description")
                });
                if (!includeDefaultRoles)
                    rolesForUser = KeycloakRoleQueries.FilterDefaultKeycloakRoles(rolesForUser);
                return rolesForUser.ToArray();
            }
            finally
            {
                response?.Dispose();
            }
        }

        /// <summary>
        /// The user is fetched first, so a failed user read throws. A failed groups request is not
        /// thrown; it falls through to the attribute fallback. When several groups exist, the first
        /// group's name is taken.
        /// </summary>
        public async Task<(bool HasTenant, string? TenantCode)> GetUserTenantClaim(string userID)
        {
            var user = await GetUser(userID);
            var groupsUrl = KeycloakAdminURLBuilder.UserGroups(_baseURL, userID);
            var groupsResponse = await _client.GetAsync(groupsUrl);
            try
            {
                if (groupsResponse.IsSuccessStatusCode)
                {
                    var groupsContent = await groupsResponse.Content.ReadAsStringAsync();
                    var groups = JsonConvert.DeserializeObject<JArray>(groupsContent) ?? new JArray();
                    var first = groups.FirstOrDefault();
                    if (first != null)
                    {
                        return (true, first.Value<string>("name"));
                    }
                }

                // Fallback to explicit user attribute if present
                if (user.Attributes.TryGetValue("tenantcode", out var tenantValues) && tenantValues.Length > 0)
                    return (true, tenantValues[0]);

                return (false, null);
            }
            finally
            {
                groupsResponse?.Dispose();
            }
        }

        public async Task<bool> IsUserLocked(string userID)
        {
            var user = await GetUser(userID);
            // A user counts as locked when disabled, or when LockoutEnd lies in the future
            // compared with the current UTC time.
            return !user.Enabled || (user.LockoutEnd.HasValue && user.LockoutEnd.Value > DateTimeOffset.UtcNow);
        }

        public async Task<IDictionary<string, IdentityRole[]>> GetRolesByUsers(string[] userIDs)
        {
            // A ConcurrentDictionary is used because the lambdas write from parallel tasks. A
            // duplicate user ID is fetched twice and the last write wins. A failed lookup records
            // an empty role array.
            var result = new ConcurrentDictionary<string, IdentityRole[]>();
            await Parallel.ForEachAsync(userIDs, new ParallelOptions { MaxDegreeOfParallelism = MaxConcurrentUserRequests },
                async (userID, _) =>
                {
                    try
                    {
                        result[userID] = await GetUserRoles(userID);
                    }
                    catch (Exception ex)
                    {
                        _errorLogger.AddToErrorLog(ex, $"Failed to get roles for user '{userID}'", LogMetaData.None);
                        result[userID] = Array.Empty<IdentityRole>();
                    }
                });
            return result;
        }

        public async Task<IDictionary<string, bool>> GetIsLockedStateByUsers(string[] userIDs)
        {
            var result = new ConcurrentDictionary<string, bool>();
            await Parallel.ForEachAsync(userIDs, new ParallelOptions { MaxDegreeOfParallelism = MaxConcurrentUserRequests },
                async (userID, _) =>
                {
                    try
                    {
                        result[userID] = await IsUserLocked(userID);
                    }
                    catch (Exception ex)
                    {
                        _errorLogger.AddToErrorLog(ex, $"Failed to get lock state for user '{userID}'", LogMetaData.None);
                        // A failed lookup is recorded as not locked, so callers cannot tell it
                        // apart from an unlocked user.
                        result[userID] = false;
                    }
                });
            return result;
        }

        /// <summary>
        /// A missing "enabled" value counts as enabled, so IsLocked is true only when "enabled" is
        /// explicitly false. A missing id or username becomes an empty string.
        /// </summary>
        internal static UserRecord MapUserRecord(JToken u)
        {
            return new UserRecord
            {
                ID = u.Value<string>("id") ?? "",
                UserName = u.Value<string>("username") ?? "",
                Email = u.Value<string>("email"),
                FirstName = u.Value<string>("firstName"),
                LastName = u.Value<string>("lastName"),
                Enabled = u.Value<bool?>("enabled") ?? true,
                IsLocked = u.Value<bool?>("enabled") == false,
                PhoneNumber = GetKeycloakAttribute(u, "phoneNumber"),
            };
        }

        private static UserDetail MapUserDetail(JToken u)
        {
            var ud = new UserDetail
            {
                ID = u.Value<string>("id") ?? "",
                UserName = u.Value<string>("username") ?? "",
                Email = u.Value<string>("email"),
                FirstName = u.Value<string>("firstName"),
                LastName = u.Value<string>("lastName"),
                Enabled = u.Value<bool?>("enabled") ?? true,
                IsLocked = u.Value<bool?>("enabled") == false,
                EmailVerified = u.Value<bool?>("emailVerified") ?? false,
                CreatedTimestamp = u.Value<long?>("createdTimestamp"),
                PhoneNumber = GetKeycloakAttribute(u, "phoneNumber"),
            };

            // Only array-valued attributes are copied. An element with no string value becomes an
            // empty string.
            if (u["attributes"] is JObject attrs)
            {
                foreach (var prop in attrs.Properties())
                {
                    if (prop.Value is JArray arr)
                        ud.Attributes[prop.Name] = arr.Select(v => v.Value<string>() ?? "").ToArray();
                }
            }

            return ud;
        }

        /// <summary>
        /// Returns the attribute's first value, or null when there is no attributes object, the
        /// attribute is not an array, or the array is empty.
        /// </summary>
        private static string? GetKeycloakAttribute(JToken user, string attributeName)
        {
            if (user["attributes"] is not JObject attrs)
                return null;

            if (attrs[attributeName] is not JArray values)
                return null;

            var first = values.FirstOrDefault();
            if (first == null)
                return null;

            return first.Value<string>();
        }

        /// <summary>
        /// Logs the status and body before throwing, so every failed call that routes through here
        /// is in the error log.
        /// </summary>
        private void EnsureSuccess(HttpResponseMessage response, string content, string operation)
        {
            if (!response.IsSuccessStatusCode)
            {
                _errorLogger.AddToErrorLog($"Keycloak admin {operation} failed: {response.StatusCode} — {content}", LogMetaData.None);
                throw new HttpRequestException($"Keycloak admin {operation} failed with status {response.StatusCode}: {content}");
            }
        }
    }
}
