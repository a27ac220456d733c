using System.Net;
using System.Net.Http;
using TELTATRO.Common.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TELTATRO.Identity.Client.Admin.Keycloak
{
    internal sealed class KeycloakOrganizationQueries
    {
        // the Admin API resolves organizations by ID; the search is name-based,
        // so the exact, case-insensitive match is picked from each page here
        internal static async Task<string?> FindOrganizationID(HttpClient client, string baseURL, IErrorLogger errorLogger, string organizationName)
        {
            // Pages are read at first = 0, 100, 200 and onward until a match, an empty page or a
            // short page.
            const int pageSize = 100;
            int first = 0;
            while (true)
            {
                var url = KeycloakAdminURLBuilder.OrganizationsSearch(baseURL, organizationName, first, pageSize);
                using var response = await client.GetAsync(url);
                if (!response.IsSuccessStatusCode)
                {
                    errorLogger.AddToErrorLog($"Failed to search organizations: {response.StatusCode}");

                    // 403 is a configuration gap (client lacks query-organizations),
                    // not absence — fail fast instead of faulting downstream
                    if (response.StatusCode == HttpStatusCode.Forbidden)
                        response.EnsureSuccessStatusCode();

                    // Any other failure is logged and reported as not found.
                    return null;
                }

                JArray page = JsonConvert.DeserializeObject<JArray>(await response.Content.ReadAsStringAsync()) ?? new JArray();
                if (page.Count == 0) return null;

                // Names that differ only in case are not told apart, so the first in result order
                // wins.
                JToken? match = page.FirstOrDefault(o => o.Value<string>("name")?.Equals(organizationName, StringComparison.OrdinalIgnoreCase) ?? false);
                if (match != null) return match.Value<string>("id");
                // A full page of 100 without a match means more may follow.
                if (page.Count < pageSize) return null; // last page

                first += pageSize;
            }
        }
    }
}
