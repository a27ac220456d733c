namespace TELTATRO.Identity.Client.SignInRefusal;

public enum SignInRefusalKind
{
    Failed,
    Removed,
    Audience,
    Unavailable
}
