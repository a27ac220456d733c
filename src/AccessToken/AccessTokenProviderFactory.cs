namespace TELTATRO.Identity.Client.AccessToken;

public class AccessTokenProviderFactory : IAccessTokenProviderFactory
{
}
