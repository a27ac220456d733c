namespace TELTATRO.Identity.Client.AccessToken;

public interface IAccessTokenProviderFactory
{
}
