/*
 * Built-in refusal texts and labels. The page handler fills each SignInRefusalMessage field left
 * null or whitespace in the options from the matching default here, field by field.
 */
namespace TELTATRO.Identity.Client.SignInRefusal;

public class SignInRefusalMessage
{
    public string? Heading { get; set; }

    public string? Body { get; set; }

    public string? NextStep { get; set; }
}

internal static class SignInRefusalDefaults
{
    public const string AudienceNamePlaceholder = "{AudienceName}";

    public const string SignOutLabel = "Sign out";

    public const string PortalLinkPrefix = "Go to the ";

    public const string TryAgainLabel = "Try again";

    public static readonly SignInRefusalMessage Unavailable = new()
    {
        Heading = "Sign-in is unavailable",
        Body = "The sign-in service cannot be reached right now.",
        NextStep = "Wait a few minutes, then try again. If this keeps happening, contact your administrator."
    };

    public static readonly SignInRefusalMessage FailedSignIn = new()
    {
        Heading = "We couldn't sign you in",
        Body = "Something went wrong while signing you in.",
        NextStep = "Sign out, then sign in again. If this keeps happening, contact your administrator."
    };

    /// <summary>
    /// These body and next-step texts also serve an audience refusal when the user matches no
    /// OtherAudiences entry.
    /// </summary>
    public static readonly SignInRefusalMessage RemovedPerson = new()
    {
        Heading = "Your account isn't set up for this site",
        Body = "Your account has no access to this site.",
        NextStep = "Contact your administrator to be given access."
    };

    /// <summary>
    /// The body keeps the {AudienceName} placeholder as literal text; the page handler passes the
    /// matched portal's AudienceName alongside it in PageContent.
    /// </summary>
    public static readonly SignInRefusalMessage WrongAudience = new()
    {
        Heading = "This site is for a different group of people",
        Body = $"You're signed in with a {AudienceNamePlaceholder} account.",
        NextStep = "Go to your own site."
    };
}
