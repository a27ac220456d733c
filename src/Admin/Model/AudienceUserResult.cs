namespace TELTATRO.Identity.Client.Admin.Model;

/// <summary>
/// What happened for one user. The user is here when it was created and survived the call,
/// which is the whole of what the caller needs to report and to keep track of.
/// </summary>
public record AudienceUserResult(AudienceUserOutcome Outcome, UserRecord? User, bool IsUserDeleted);
