/*
 * Reads users from the Keycloak admin API for tenant directory screens and hides any user who
 * holds one of a given set of realm roles. Each public method first builds the set of hidden user
 * IDs with GetHiddenUserIDs, which looks up the realm roles and then each role's users. It then
 * filters tenant member lists, paged search results or an email match against that set. Direct
 * HTTP reads go through ReadUsers and EnsureSuccess, which log any non-success status and throw
 * HttpRequestException.
 */
using TELTATRO.Common.Logging;
using TELTATRO.Identity.Client.Admin.Model;
using TELTATRO.Identity.Client.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TELTATRO.Identity.Client.Admin.Keycloak
{
    public class KeycloakUserDirectoryQueries : IIdentityUserDirectoryQueries
    {
        private readonly HttpClient _client;
        private readonly IErrorLogger _errorLogger;
        private readonly string _baseURL;
        private readonly KeycloakUserQueries _userQueries;
        private readonly KeycloakRoleQueries _roleQueries;

        /// <summary>
        /// Builds its own user and role query helpers over the same client, config and logger; the
        /// role helper is handed the user helper instance.
        /// </summary>
        public KeycloakUserDirectoryQueries(HttpClient client, OIDCConfiguration config, IErrorLogger errorLogger)
        {
            _client = client;
            _errorLogger = errorLogger;
            _baseURL = config.GetAdminAPIBaseURL();
            _userQueries = new KeycloakUserQueries(client, config, errorLogger);
            _roleQueries = new KeycloakRoleQueries(client, config, errorLogger, _userQueries);
        }

        /// <summary>
        /// Tenant codes that differ only in case ("A", "a") collapse to one request. An empty
        /// tenant list returns an empty array, though the hidden-role lookup still runs first.
        /// TryAdd keeps the first record seen for each user ID.
        /// </summary>
        public async Task<UserRecord[]> GetTenantUsersExcludingRoles(string[] tenantCodes, string[] excludedRoleNames)
        {
            var hiddenUserIDs = await GetHiddenUserIDs(excludedRoleNames);

            //Keycloak organization membership is many-to-many, so a user in several selected tenants
            //appears once per tenant — dedupe by user ID.
            var visible = new Dictionary<string, UserRecord>();
            foreach (var tenantCode in tenantCodes.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var members = await _userQueries.GetUserListForTenant(tenantCode);
                foreach (var user in members)
                {
                    if (!hiddenUserIDs.Contains(user.ID))
                        visible.TryAdd(user.ID, user);
                }
            }

            return visible.Values.ToArray();
        }

        /// <summary>
        /// A pageSize below 1 returns at once, without any request or role lookup.
        /// </summary>
        public async Task<UserRecord[]> FindUsersExcludingRoles(string searchText, string[] excludedRoleNames, int pageSize = 100)
        {
            if (pageSize < 1)
                return Array.Empty<UserRecord>();

            var hiddenUserIDs = await GetHiddenUserIDs(excludedRoleNames);
            var visible = new List<UserRecord>();
            var first = 0;
            while (true)
            {
                //A page full of hidden users must not starve out visible results: keep requesting
                //until enough visible users are collected or the keyspace is exhausted (a short raw
                //page means nothing is left to find).
                var url = string.IsNullOrWhiteSpace(searchText)
                    ? KeycloakAdminURLBuilder.Users(_baseURL, first, pageSize)
                    : KeycloakAdminURLBuilder.UsersSearch(_baseURL, searchText, first, pageSize);
                var users = await ReadUsers(url, "FindUsersExcludingRoles");
                visible.AddRange(users.Where(u => !hiddenUserIDs.Contains(u.ID)));

                // Worked case with pageSize 100: the first raw page has 100 users, 30 of them
                // hidden, so 70 are kept and the page is full, and first becomes 100. The next raw
                // page has 60 users, 5 of them hidden, so 125 are kept; that page is short, so the
                // loop stops and Take returns 100.
                if (visible.Count >= pageSize || users.Length < pageSize)
                    break;
                first += pageSize;
            }

            return visible.Take(pageSize).ToArray();
        }

        public async Task<AddUserCheck> CheckEmailForAdd(string email, string[] tenantCodes, string[] excludedRoleNames)
        {
            // A null email throws here, before any request is made.
            var wanted = email.Trim();
            //exact=true is matched case-sensitively and would miss capitalized variants ("User@x.com"
            //for "user@x.com"), so search inexactly and pick the match with OrdinalIgnoreCase, as every other read does.
            var matches = await ReadUsers(KeycloakAdminURLBuilder.UsersByEmail(_baseURL, wanted, false), "CheckEmailForAdd");
            var user = matches.FirstOrDefault(u => string.Equals(u.Email, wanted, StringComparison.OrdinalIgnoreCase));

            if (user == null)
                return new AddUserCheck(AddUserCheckOutcome.NoAccount, null);

            // The hidden check comes before the membership check, so a hidden account is reported
            // as HiddenAccount even when it belongs to one of the tenants.
            if ((await GetHiddenUserIDs(excludedRoleNames)).Contains(user.ID))
                return new AddUserCheck(AddUserCheckOutcome.HiddenAccount, user);

            return await IsMemberOfAny(user.ID, tenantCodes)
                ? new AddUserCheck(AddUserCheckOutcome.AlreadyMember, user)
                : new AddUserCheck(AddUserCheckOutcome.Restorable, user);
        }

        /// <summary>
        /// Users holding any of the excluded realm roles, batched per role. A listed name that is
        /// not a realm role is logged, not fatal.
        /// </summary>
        private async Task<HashSet<string>> GetHiddenUserIDs(string[] excludedRoleNames)
        {
            // User IDs are compared ordinally, while role names are matched case-insensitively.
            var hiddenUserIDs = new HashSet<string>(StringComparer.Ordinal);
            var names = excludedRoleNames.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (names.Length == 0)
                return hiddenUserIDs;

            // The realm role list is fetched once and only when at least one non-blank name
            // remains; each matched role then costs one further request.
            var roles = await _roleQueries.GetRoles();
            foreach (var name in names)
            {
                var role = roles.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
                if (role == null)
                {
                    _errorLogger.AddToErrorLog($"Hidden role '{name}' is not a realm role, so it hides nobody.", LogMetaData.None);
                    continue;
                }
                foreach (var user in await _roleQueries.GetRoleUsers(role.ID, null))
                    hiddenUserIDs.Add(user.ID);
            }

            return hiddenUserIDs;
        }

        /// <summary>404 means "not a member" for that tenant; any other failure is a real error.</summary>
        private async Task<bool> IsMemberOfAny(string userID, string[] tenantCodes)
        {
            // Tenants with no organization are skipped. The loop returns true on the first
            // successful membership response, so later tenants are never queried.
            foreach (var tenantCode in tenantCodes.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var orgID = await KeycloakOrganizationQueries.FindOrganizationID(_client, _baseURL, _errorLogger, tenantCode);
                if (orgID == null)
                    continue;

                using var response = await _client.GetAsync(KeycloakAdminURLBuilder.OrganizationMember(_baseURL, orgID, userID));
                if (response.IsSuccessStatusCode)
                    return true;
                // A 404 moves on to the next tenant; any other failure reads the body so that
                // EnsureSuccess can log it and throw.
                if (response.StatusCode != System.Net.HttpStatusCode.NotFound)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    EnsureSuccess(response, content, "IsMemberOfAny");
                }
            }

            return false;
        }

        /// <summary>
        /// The response is disposed in finally even when EnsureSuccess throws. A body that
        /// deserializes to null gives an empty array.
        /// </summary>
        private async Task<UserRecord[]> ReadUsers(string url, string operation)
        {
            var response = await _client.GetAsync(url);
            try
            {
                var content = await response.Content.ReadAsStringAsync();
                EnsureSuccess(response, content, operation);
                return (JsonConvert.DeserializeObject<JArray>(content) ?? new JArray()).Select(KeycloakUserQueries.MapUserRecord).ToArray();
            }
            finally
            {
                response?.Dispose();
            }
        }

        /// <summary>
        /// Callers rely on this throwing to abort the operation; the status and body are logged
        /// before the exception is raised.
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
