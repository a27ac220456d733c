using TELTATRO.Common.Logging;
using TELTATRO.Identity.Client.Admin.Model;
using TELTATRO.Identity.Client.Configuration;
using System.Collections.Concurrent;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TELTATRO.Identity.Client.Admin.Keycloak
{
    /// <summary>
    /// Last sign-ins from the admin API's LOGIN events, one read per distinct user ID.
    /// </summary>
    public class KeycloakUserSignInQueries : IIdentityUserSignInQueries
    {
        private readonly HttpClient _client;
        private readonly IErrorLogger _errorLogger;
        private readonly string _baseURL;
        /// <summary>
        /// Caps the number of parallel per-user event reads.
        /// </summary>
        private const int MaxConcurrentUserRequests = 8;

        public KeycloakUserSignInQueries(HttpClient client, OIDCConfiguration config, IErrorLogger errorLogger)
        {
            _client = client;
            _errorLogger = errorLogger;
            _baseURL = config.GetAdminAPIBaseURL();
        }

        /// <inheritdoc />
        public async Task<LastSignInLookup> GetLastSignIns(string[] userIDs)
        {
            var byUserID = new ConcurrentDictionary<string, DateTimeOffset?>();
            var unavailableUserIDs = new ConcurrentBag<string>();
            var isForbidden = false;

            await Parallel.ForEachAsync(userIDs.Distinct(), new ParallelOptions { MaxDegreeOfParallelism = MaxConcurrentUserRequests },
                async (userID, cancellationToken) =>
                {
                    try
                    {
                        using var response = await _client.GetAsync(KeycloakAdminURLBuilder.UserLoginEvents(_baseURL, userID), cancellationToken);
                        // The admin client may not view events: no user's answer can be read.
                        if (response.StatusCode == HttpStatusCode.Forbidden)
                        {
                            isForbidden = true;
                            return;
                        }

                        var content = await response.Content.ReadAsStringAsync(cancellationToken);
                        if (!response.IsSuccessStatusCode)
                            throw new HttpRequestException($"Keycloak admin GetLastSignIns failed with status {response.StatusCode}: {content}");

                        // No event means the user has never signed in, so the ID stays out of ByUserID.
                        var newest = (JsonConvert.DeserializeObject<JArray>(content) ?? new JArray()).FirstOrDefault();
                        if (newest?.Value<long?>("time") is long time)
                            byUserID[userID] = DateTimeOffset.FromUnixTimeMilliseconds(time);
                    }
                    catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
                    {
                        _errorLogger.AddToErrorLog(ex, $"Failed to get last sign-in for user '{userID}'", LogMetaData.None);
                        unavailableUserIDs.Add(userID);
                    }
                });

            if (isForbidden)
            {
                _errorLogger.AddToErrorLog("Keycloak admin GetLastSignIns is forbidden: the admin client may not view events", LogMetaData.None);
                return LastSignInLookup.AllUnavailable(userIDs);
            }

            return new LastSignInLookup(byUserID, unavailableUserIDs.ToArray());
        }
    }
}
