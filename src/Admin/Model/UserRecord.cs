namespace TELTATRO.Identity.Client.Admin.Model;

public class UserRecord
{
  /// <summary>
  /// This stays empty until the directory assigns an ID. Audience creation treats an empty ID as a
  /// failed creation.
  /// </summary>
  public string ID { get; set; } = string.Empty;
  public string UserName { get; set; } = string.Empty;
  public string? Email { get; set; }
  public string? PhoneNumber { get; set; }
  public string? FirstName { get; set; }
  public string? LastName { get; set; }
  /// <summary>
  /// Defaults to true, so a record built without setting it describes an enabled account.
  /// </summary>
  public bool Enabled { get; set; } = true;

  /// <summary>
  /// Whether the account is currently locked. Derived from Keycloak's
  /// <c>attributes.locked</c> convention; used to display lock state and to
  /// preserve it across an email-only update so that operation cannot
  /// silently unlock a locked account.
  /// </summary>
  public bool IsLocked { get; set; }
}
