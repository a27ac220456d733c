namespace TELTATRO.Identity.Client.Admin.Model;

/// <summary>
/// The outcome of checking an email address before creating an account. The user
/// rides along when one already holds it.
/// </summary>
public record AddUserCheck(AddUserCheckOutcome Outcome, UserRecord? User);
