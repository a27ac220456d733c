using TELTATRO.Identity.Client.Configuration;

namespace TELTATRO.Identity.Client.Token;

/// <summary>
/// The admin client's token: the client_credentials grant for <see cref="OIDCConfiguration.AdminClientID"/>
/// at the admin token endpoint.
/// </summary>
public class AdminTokenProvider(OIDCConfiguration config)
    : ClientCredentialsTokenProvider(config.GetAdminTokenEndpoint(), config.AdminClientID, config.AdminClientSecret);
