using TELTATRO.Identity.Client.Configuration;

namespace TELTATRO.Identity.Client.Token;

/// <summary>
/// Gets an access token with the client_credentials grant for <see cref="OIDCConfiguration.ClientID"/>,
/// and keeps it until shortly before it runs out.
/// </summary>
public class ClientCredentialsTokenProvider
{
    private readonly string _tokenEndpoint;
    private readonly string _clientID;
    private readonly string _clientSecret;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private string? _accessToken;
    private DateTimeOffset _expiresAt;

    public ClientCredentialsTokenProvider(OIDCConfiguration config)
        : this(config.GetTokenEndpoint(), config.ClientID, config.ClientSecret)
    {
    }

    protected ClientCredentialsTokenProvider(string tokenEndpoint, string clientID, string clientSecret)
    {
        _tokenEndpoint = tokenEndpoint;
        _clientID = clientID;
        _clientSecret = clientSecret;
    }

    public async Task<string> GetAccessToken(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            if (_accessToken != null && DateTimeOffset.UtcNow < _expiresAt - TokenEndpointClient.RenewalMargin)
                return _accessToken;

            var response = await TokenEndpointClient.RequestToken(_tokenEndpoint, new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = _clientID,
                ["client_secret"] = _clientSecret
            }, cancellationToken);

            _accessToken = response.Value<string>("access_token") ?? throw new HttpRequestException("Token response carried no access_token");
            _expiresAt = TokenEndpointClient.ExpiresAt(response);
            return _accessToken;
        }
        finally
        {
            _lock.Release();
        }
    }
}
