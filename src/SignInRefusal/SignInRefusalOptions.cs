/*
 * Settings for the sign-in refusal feature, registered as a singleton instance. With IsEnabled
 * false, the gate, the route gate and the endpoints all do nothing. When enabled, the three paths
 * must be local, a blank AudienceRole admits everyone, and blank message fields fall back to
 * SignInRefusalDefaults.
 */
namespace TELTATRO.Identity.Client.SignInRefusal;

public class SignInRefusalOptions
{
    public bool IsEnabled { get; set; }

    public string Path { get; set; } = "/sign-in-refused";

    public string SignOutPath { get; set; } = "/sign-in-refused/sign-out";

    public string SignedOutRedirectPath { get; set; } = "/";

    public string? AudienceRole { get; set; }

    public string? ApplicationName { get; set; }

    public string? LogoURL { get; set; }

    public List<string> StylesheetURLs { get; set; } = [];

    public SignInRefusalMessage FailedSignIn { get; set; } = new();

    public SignInRefusalMessage RemovedPerson { get; set; } = new();

    public SignInRefusalMessage WrongAudience { get; set; } = new();

    public List<SignInRefusalAudienceLink> OtherAudiences { get; set; } = [];

    public SignInRefusalMessage Unavailable { get; set; } = new();
}
