namespace TELTATRO.Identity.Client.Admin.Model;

/// <summary>
/// Adds lockout, email verification, creation time and attributes to the UserRecord fields.
/// </summary>
public class UserDetail : UserRecord
{
  public bool LockoutEnabled { get; set; }
  public DateTimeOffset? LockoutEnd { get; set; }
  public bool EmailVerified { get; set; }
  /// <summary>
  /// This is a raw number, not converted to a date. It is null when not supplied.
  /// </summary>
  public long? CreatedTimestamp { get; set; }

  /// <summary>
  /// Custom Keycloak user attributes, each value a list because one attribute may
  /// hold several. Empty when the account has none.
  /// </summary>
  public Dictionary<string, string[]> Attributes { get; set; } = new();
}
