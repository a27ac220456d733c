/*
 * Creates and deletes the Keycloak Organization that stands for a tenant. It names the
 * Organization by the trimmed tenant code and deletes it by the ID found through a name search.
 * Failures surface as HttpRequestException carrying the response body.
 */
using System.Net.Http.Json;
using TELTATRO.Common.Logging;
using TELTATRO.Identity.Client.Configuration;

namespace TELTATRO.Identity.Client.Admin.Keycloak
{
    internal sealed class KeycloakOrganizationCommands : IIdentityTenantCommands
    {
        private readonly HttpClient _client;
        private readonly string _baseURL;
        private readonly IErrorLogger _errorLogger;

        public KeycloakOrganizationCommands(HttpClient client, OIDCConfiguration config, IErrorLogger errorLogger)
        {
            _client = client;
            _baseURL = config.GetAdminAPIBaseURL();
            _errorLogger = errorLogger;
        }

        public async Task RegisterTenant(string tenantCode, string? parentTenantCode = null)
        {
            // Trimming happens before the null check, so only a null code is rejected here.
            string? name = tenantCode?.Trim();
            if (name == null)
                throw new ArgumentException("Tenant code should be provided", nameof(tenantCode));

            string? normalizedParentTenantCode = parentTenantCode?.Trim();

            // description marks provenance only — the Organization name
            // carries no parent
            var url = KeycloakAdminURLBuilder.Organizations(_baseURL);
            // Name and alias are both the trimmed code. With a parent the description reads like
            // north->north-east; without one it is empty.
            using var response = await _client.PostAsJsonAsync(
                url,
                new
                {
                    name,
                    alias = name,
                    description = normalizedParentTenantCode == null ? "" : $"{normalizedParentTenantCode}->{name}",
                    enabled = true
                });
            if (!response.IsSuccessStatusCode)
            {
                string content = await response.Content.ReadAsStringAsync();
                throw new HttpRequestException($"Failed to create organization: {content}");
            }
        }

        public async Task UnregisterTenant(string tenantCode)
        {
            // look up the Organization first — the Admin API resolves organizations
            // by ID, not by name (same rule the read resolver follows)
            string? organizationID = await KeycloakOrganizationQueries.FindOrganizationID(_client, _baseURL, _errorLogger, tenantCode);
            // An unknown tenant makes this a no-op, while a 403 from the search throws out of this
            // method, since no catch surrounds the lookup.
            if (organizationID == null) return; // no Organization — nothing to delete

            var url = KeycloakAdminURLBuilder.Organization(_baseURL, organizationID);
            using var request = new HttpRequestMessage(HttpMethod.Delete, url);
            using var response = await _client.SendAsync(request);
            // Any non-success status on delete throws with the response body in the message.
            if (!response.IsSuccessStatusCode)
            {
                string content = await response.Content.ReadAsStringAsync();
                throw new HttpRequestException($"Failed to delete organization: {content}");
            }
        }
    }
}
