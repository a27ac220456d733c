using Newtonsoft.Json.Linq;

namespace TELTATRO.Identity.Client.Token;

/// <summary>
/// Posts grants to the provider's token endpoint. It keeps its own client, so it works where no
/// IHttpClientFactory is registered.
/// </summary>
internal static class TokenEndpointClient
{
    /// <summary>A token is renewed this long before it runs out.</summary>
    internal static readonly TimeSpan RenewalMargin = TimeSpan.FromSeconds(30);

    private static readonly HttpClient Client = new(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) });

    /// <summary>Throws <see cref="HttpRequestException"/> with the status and body when the grant is refused.</summary>
    internal static async Task<JObject> RequestToken(string tokenEndpoint, Dictionary<string, string> form, CancellationToken cancellationToken)
    {
        using var response = await Client.PostAsync(tokenEndpoint, new FormUrlEncodedContent(form), cancellationToken);
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Token request ({form["grant_type"]}) failed with status {response.StatusCode}: {content}", null, response.StatusCode);

        return JObject.Parse(content);
    }

    /// <summary>When a token answered now runs out, from its expires_in seconds.</summary>
    internal static DateTimeOffset ExpiresAt(JObject tokenResponse)
        => DateTimeOffset.UtcNow.AddSeconds(tokenResponse.Value<double?>("expires_in") ?? 0);
}
