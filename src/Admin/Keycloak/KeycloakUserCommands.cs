/*
 * Sends user-management writes to a Keycloak admin REST API through one shared HttpClient: each
 * public method builds a JSON body, issues a single POST, PUT or DELETE against a URL from
 * KeycloakAdminURLBuilder, and checks the status code. Methods that change attributes first read
 * the user through IIdentityUserQueries, copy its attribute map and send the whole map back, so
 * attributes they do not touch are carried along. Role and organization IDs are resolved through
 * static query helpers that take the same client and base URL. Failures surface in two styles:
 * some methods return a success flag with error text, others throw HttpRequestException, and most
 * log to IErrorLogger first.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TELTATRO.Common.Logging;
using TELTATRO.Common.OtherExtensions;
using TELTATRO.Identity.Client.Admin.Model;
using TELTATRO.Identity.Client.Configuration;

namespace TELTATRO.Identity.Client.Admin.Keycloak
{
    public class KeycloakUserCommands : IIdentityUserCommands
    {
        private readonly HttpClient _client;
        private readonly OIDCConfiguration _config;
        private readonly IErrorLogger _errorLogger;
        /// <summary>
        /// Used to read a user before read-modify-write updates, to re-read claims after a profile
        /// update, and to find a new user's ID when creation returns no Location header.
        /// </summary>
        private readonly IIdentityUserQueries _userQueries;
        /// <summary>
        /// Computed once in the constructor, so every request from this instance uses the base URL
        /// the configuration gave at that moment.
        /// </summary>
        private readonly string _baseURL;

        public KeycloakUserCommands(HttpClient client, OIDCConfiguration config, IErrorLogger errorLogger, IIdentityUserQueries userQueries)
        {
            _client = client;
            _config = config;
            _errorLogger = errorLogger;
            _userQueries = userQueries;
            _baseURL = config.GetAdminAPIBaseURL();
        }

        public async Task<(bool, UserRecord?)> AddUser(UserRecord user)
        {
            var userName = !string.IsNullOrWhiteSpace(user.UserName) ? user.UserName : (user.Email ?? "");

            // New users are always created enabled and with an unverified email, whatever
            // user.Enabled says; null first or last names are sent as empty strings.
            var body = new JObject
            {
                ["username"] = userName,
                ["email"] = user.Email,
                ["firstName"] = user.FirstName ?? "",
                ["lastName"] = user.LastName ?? "",
                ["enabled"] = true,
                ["emailVerified"] = false
            };

            var url = KeycloakAdminURLBuilder.Users(_baseURL);
            using var response = await PostJson(url, body);

            // On failure the response body is read only for the log, and the caller gets (false,
            // null) rather than an exception.
            if (!response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                _errorLogger.AddToErrorLog($"Keycloak AddUser failed: {response.StatusCode} — {content}", LogMetaData.None);
                return (false, null);
            }

            // On success the new ID is taken from the last path segment of the Location header, so
            // a header ending in "/users/abc" yields "abc".
            var locationHeader = response.Headers.Location?.ToString();
            string? newUserID = null;
            if (locationHeader != null)
            {
                newUserID = locationHeader.Split('/').Last();
            }
            else
            {
                // Without a Location header the user is searched by the name just sent, asking for
                // at most one result; no match leaves the ID null.
                var users = await _userQueries.GetUsers(userName, 1);
                newUserID = users.FirstOrDefault()?.ID;
            }

            // A null ID is reported as failure even though the server accepted the create request.
            if (newUserID == null)
            {
                _errorLogger.AddToErrorLog("Keycloak AddUser: could not determine created user ID", LogMetaData.None);
                return (false, null);
            }

            // The returned record is built from the input and the resolved ID, not read back from
            // the server; Enabled is true to match the body sent.
            return (true, new UserRecord
            {
                ID = newUserID,
                UserName = userName,
                Email = user.Email,
                FirstName = user.FirstName,
                LastName = user.LastName,
                Enabled = true
            });
        }

        /// <summary>
        /// Fills gaps from the stored user: a null field keeps the stored value, and a blank user
        /// name keeps the stored name. For example, input FirstName null with stored "Ann" sends
        /// "Ann", and both null sends "". Enabled is always taken from the input.
        /// </summary>
        public async Task UpdateUser(UserRecord user)
        {
            var existing = await _userQueries.GetUser(user.ID);

            var body = new JObject
            {
                ["username"] = string.IsNullOrWhiteSpace(user.UserName) ? existing.UserName : user.UserName,
                ["email"] = user.Email ?? existing.Email,
                ["firstName"] = user.FirstName ?? (existing.FirstName ?? ""),
                ["lastName"] = user.LastName ?? (existing.LastName ?? ""),
                ["enabled"] = user.Enabled
            };

            // Attributes go into the body only when a phone number is given, and then the
            // stored attributes go with it, so the user's other attributes stay.
            if (user.PhoneNumber != null)
            {
                // The stored dictionary is copied so the fetched record is not changed;
                // phoneNumber is replaced by a one-element array.
                var attributes = new Dictionary<string, string[]>(existing.Attributes);
                attributes["phoneNumber"] = new[] { user.PhoneNumber };
                body["attributes"] = JObject.FromObject(attributes);
            }

            var url = KeycloakAdminURLBuilder.User(_baseURL, user.ID);
            using var response = await PutJson(url, body);

            var resultContent = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                _errorLogger.AddToErrorLog($"Keycloak UpdateUser failed: {response.StatusCode} — {resultContent}", LogMetaData.None);
                // The failure is logged and then thrown, so callers must handle
                // HttpRequestException rather than a return value.
                throw new HttpRequestException($"Keycloak UpdateUser failed with status {response.StatusCode}: {resultContent}");
            }
        }

        /// <summary>
        /// A single DELETE on the user URL; a non-success status is logged, then thrown with the
        /// response body.
        /// </summary>
        public async Task DeleteUser(string userID)
        {
            var url = KeycloakAdminURLBuilder.User(_baseURL, userID);
            using var response = await _client.DeleteAsync(url);
            var content = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                _errorLogger.AddToErrorLog($"Keycloak DeleteUser failed: {response.StatusCode} — {content}", LogMetaData.None);
                throw new HttpRequestException($"Keycloak DeleteUser failed with status {response.StatusCode}: {content}");
            }
        }

        /// <summary>
        /// Sets a permanent password ("temporary" is false) through the reset endpoint. An empty
        /// list means success; a failure yields exactly one message.
        /// </summary>
        public async Task<IReadOnlyList<string>> ChangePassword(string userID, string newPassword)
        {
            var body = new JObject
            {
                ["type"] = "password",
                ["value"] = newPassword,
                ["temporary"] = false
            };

            var url = KeycloakAdminURLBuilder.ResetPassword(_baseURL, userID);
            using var response = await PutJson(url, body);

            if (!response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                _errorLogger.AddToErrorLog($"Keycloak ChangePassword failed: {response.StatusCode} — {content}", LogMetaData.None);
                try
                {
                    // The message is the body's "errorMessage", else its "error", else the raw
                    // body; for example {"error":"x"} returns ["x"]. A body that is not JSON makes
                    // Parse throw, and the catch returns the raw text.
                    var json = JObject.Parse(content);
                    return new[] { json.Value<string>("errorMessage") ?? json.Value<string>("error") ?? content };
                }
                catch
                {
                    return new[] { content };
                }
            }

            return Array.Empty<string>();
        }

        /// <summary>
        /// The role is looked up by ID first because the mapping body carries both its ID and name;
        /// an unknown role returns false with a message and sends no request.
        /// </summary>
        public async Task<(bool, string?)> AddUserRole(string userID, string roleID)
        {
            var role = await KeycloakRoleQueries.GetRoleByID(_client, _baseURL, roleID);
            if (role == null)
            {
                return (false, $"Role '{roleID}' not found");
            }

            // The role-mapping endpoint takes an array of role representations, here holding a
            // single entry.
            var body = new JArray { new JObject { ["id"] = role.ID, ["name"] = role.Name } };
            var url = KeycloakAdminURLBuilder.UserRealmRoleMappings(_baseURL, userID);
            using var response = await PostJson(url, body);

            if (!response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                _errorLogger.AddToErrorLog($"Keycloak AddUserRole failed: {response.StatusCode} — {content}", LogMetaData.None);
                return (false, content);
            }

            return (true, null);
        }

        /// <summary>
        /// Mirrors AddUserRole, with the same lookup and one-entry array, but the array goes in the
        /// body of a DELETE.
        /// </summary>
        public async Task<(bool, string?)> RemoveUserRole(string userID, string roleID)
        {
            var role = await KeycloakRoleQueries.GetRoleByID(_client, _baseURL, roleID);
            if (role == null)
            {
                return (false, $"Role '{roleID}' not found");
            }

            var body = new JArray { new JObject { ["id"] = role.ID, ["name"] = role.Name } };
            var url = KeycloakAdminURLBuilder.UserRealmRoleMappings(_baseURL, userID);

            // Keycloak DELETE with body is not supported by HttpClient.DeleteAsync
            // Use a raw request message approach with delete method and body content
            var request = new HttpRequestMessage(HttpMethod.Delete, url)
            {
                Content = new StringContent(body.ToString(), System.Text.Encoding.UTF8, "application/json")
            };

            // Uses SendAsync because the method and body are set on the request message itself.
            using var response = await _client.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                _errorLogger.AddToErrorLog($"Keycloak RemoveUserRole failed: {response.StatusCode} — {content}", LogMetaData.None);
                return (false, content);
            }

            return (true, null);
        }

        /// <summary>
        /// Claims are stored as multi-valued user attributes. A value already present returns
        /// success without a request; otherwise it is appended, so {"dept":["a"]} plus "b" becomes
        /// {"dept":["a","b"]}, and a new type starts a one-value array.
        /// </summary>
        public async Task<(bool, string?)> AddUserClaim(string userID, string claimType, string claimValue)
        {
            var user = await _userQueries.GetUser(userID);
            var attributes = new Dictionary<string, string[]>(user.Attributes);

            if (attributes.TryGetValue(claimType, out var existing))
            {
                if (existing.Contains(claimValue))
                {
                    return (true, null); // Already has this claim
                }
                attributes[claimType] = existing.Append(claimValue).ToArray();
            }
            else
            {
                attributes[claimType] = new[] { claimValue };
            }

            // The body holds only "attributes", with the full copied map, so the user's other
            // attributes are sent unchanged.
            var body = new JObject { ["attributes"] = JObject.FromObject(attributes) };
            var url = KeycloakAdminURLBuilder.User(_baseURL, userID);
            using var response = await PutJson(url, body);

            if (!response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                _errorLogger.AddToErrorLog($"Keycloak AddUserClaim failed: {response.StatusCode} — {content}", LogMetaData.None);
                return (false, content);
            }

            return (true, null);
        }

        /// <summary>
        /// Treats claimID as an attribute name and drops that key with all its values. A key that
        /// is not present still sends a PUT with the unchanged map. Failures are logged and thrown.
        /// </summary>
        public async Task RemoveUserClaim(string userID, string claimID)
        {
            var user = await _userQueries.GetUser(userID);
            var attributes = new Dictionary<string, string[]>(user.Attributes);
            attributes.Remove(claimID);

            var body = new JObject { ["attributes"] = JObject.FromObject(attributes) };
            var url = KeycloakAdminURLBuilder.User(_baseURL, userID);
            using var response = await PutJson(url, body);

            if (!response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                _errorLogger.AddToErrorLog($"Keycloak RemoveUserClaim failed: {response.StatusCode} — {content}", LogMetaData.None);
                throw new HttpRequestException("Keycloak RemoveUserClaim failed: " + content);
            }
        }

        /// <summary>
        /// Unlocking is done only by setting enabled to true on the user; nothing else is sent.
        /// </summary>
        public async Task UnlockUser(string userID)
        {
            var body = new JObject { ["enabled"] = true };
            var url = KeycloakAdminURLBuilder.User(_baseURL, userID);
            using var response = await PutJson(url, body);

            if (!response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                _errorLogger.AddToErrorLog($"Keycloak UnlockUser failed: {response.StatusCode} — {content}", LogMetaData.None);
                throw new HttpRequestException("Keycloak UnlockUser failed: " + content);
            }
        }

        /// <summary>
        /// Sends only the email field; a failure is thrown with the response body and is not
        /// logged.
        /// </summary>
        public async Task SetEmail(string userID, string email)
        {
            var body = new JObject { ["email"] = email };
            var url = KeycloakAdminURLBuilder.User(_baseURL, userID);
            using var response = await PutJson(url, body);

            if (!response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                throw new HttpRequestException("Keycloak SetEmail failed: " + content);
            }
        }

        /// <summary>
        /// Same read-copy-replace of the phoneNumber attribute as UpdateUser, so other attributes
        /// are kept; failures are thrown without logging.
        /// </summary>
        public async Task SetPhoneNumber(string userID, string phoneNumber)
        {
            var user = await _userQueries.GetUser(userID);
            var attributes = new Dictionary<string, string[]>(user.Attributes);
            attributes["phoneNumber"] = new[] { phoneNumber };
            var body = new JObject { ["attributes"] = JObject.FromObject(attributes) };
            var url = KeycloakAdminURLBuilder.User(_baseURL, userID);
            using var response = await PutJson(url, body);

            if (!response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                throw new HttpRequestException("Keycloak SetPhoneNumber failed: " + content);
            }
        }

        /// <summary>
        /// Only non-null name and email fields go into the body. The user is read only when the
        /// phone number or attributes change, and a profile with nothing set still sends a PUT with
        /// an empty object.
        /// </summary>
        public async Task<IdentityClaim[]> UpdateUserProfile(string userID, UserProfileUpdate profile)
        {
            var body = new JObject();

            if (profile.FirstName != null) body["firstName"] = profile.FirstName;
            if (profile.LastName != null) body["lastName"] = profile.LastName;
            if (profile.Email != null) body["email"] = profile.Email;

            if (profile.PhoneNumber != null || (profile.Attributes != null && profile.Attributes.Count > 0))
            {
                var user = await _userQueries.GetUser(userID);
                var attributes = new Dictionary<string, string[]>(user.Attributes);

                if (profile.PhoneNumber != null)
                {
                    attributes["phoneNumber"] = new[] { profile.PhoneNumber };
                }

                if (profile.Attributes != null)
                {
                    // A null value deletes the key and any other value replaces it with one
                    // element. This runs after the phone number is set, so an Attributes entry for
                    // "phoneNumber" wins: PhoneNumber "1" with {"phoneNumber": null} removes it.
                    foreach (var (key, value) in profile.Attributes)
                    {
                        if (value == null)
                        {
                            attributes.Remove(key);
                        }
                        else
                        {
                            attributes[key] = new[] { value };
                        }
                    }
                }

                body["attributes"] = JObject.FromObject(attributes);
            }

            var url = KeycloakAdminURLBuilder.User(_baseURL, userID);
            using var response = await PutJson(url, body);

            if (!response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                throw new HttpRequestException("Keycloak UpdateUserProfile failed: " + content);
            }

            // The claims are read again after the PUT succeeds, so the caller gets the stored
            // state rather than the values it sent.
            return await _userQueries.GetUserClaims(userID);
        }

        /// <summary>
        /// The tenant code is resolved to an organization ID first. A missing organization counts
        /// as success, and otherwise the result is the status code alone, with nothing logged.
        /// </summary>
        public async Task<bool> RemoveUserFromTenant(string userID, string tenantCode)
        {
            var orgID = await KeycloakOrganizationQueries.FindOrganizationID(_client, _baseURL, _errorLogger, tenantCode);
            if (orgID == null) return true; // Org doesn't exist → no-op

            // The member URL is passed through EnsureLastSlash before the user ID is appended, so
            // the ID is joined onto the members URL as the final segment.
            var url = KeycloakAdminURLBuilder.OrganizationMembers(_baseURL, orgID).EnsureLastSlash() + userID;
            using var response = await _client.DeleteAsync(url);
            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// A missing organization returns (false, message), while an HTTP failure is logged and
        /// thrown, so a false result only means the organization was not found.
        /// </summary>
        public async Task<(bool, string?)> AddUserToTenant(string userID, string tenantCode)
        {
            var orgID = await KeycloakOrganizationQueries.FindOrganizationID(_client, _baseURL, _errorLogger, tenantCode);
            if (orgID == null)
            {
                return (false, "Organization does not exist");
            }

            var url = KeycloakAdminURLBuilder.OrganizationMembers(_baseURL, orgID);
            // The body is the user ID as a bare JSON string literal, so "u1" is sent as "\"u1\""
            // and not wrapped in an object.
            using var payload = new StringContent($"\"{userID}\"", System.Text.Encoding.UTF8, "application/json");
            using var response = await _client.PostAsync(url, payload);

            if (!response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                _errorLogger.AddToErrorLog($"Keycloak Unable to add user to organization: {response.StatusCode} — {content}", LogMetaData.None);
                throw new HttpRequestException("Keycloak Unable to add user to organization: " + content);
            }

            return (true, null);
        }

        // ==================== Private Helpers ====================

        private async Task<HttpResponseMessage> PostJson(string url, JToken body)
        {
            // The body is serialized compactly and sent as UTF-8 JSON; the caller owns the
            // returned response and disposes it with using.
            var contentString = body.ToString(Formatting.None);
            var payload = new StringContent(contentString, System.Text.Encoding.UTF8, "application/json");
            return await _client.PostAsync(url, payload);
        }

        private async Task<HttpResponseMessage> PutJson(string url, JToken body)
        {
            // Same serialization as PostJson, but sent with PUT; callers read and dispose the
            // response themselves.
            var contentString = body.ToString(Formatting.None);
            var payload = new StringContent(contentString, System.Text.Encoding.UTF8, "application/json");
            return await _client.PutAsync(url, payload);
        }
    }
}
