namespace TELTATRO.Identity.Client.Admin.Model;

/// <summary>
/// The profile fields an administrator may change about another user. Every
/// property is optional: a null leaves that field untouched, so a caller sends only
/// what it means to change.
/// </summary>
public class UserProfileUpdate
{
  /// <summary>
  /// Null leaves a field unchanged, while an empty string is sent as a value.
  /// </summary>
  public string? FirstName { get; set; }
  public string? LastName { get; set; }
  public string? Email { get; set; }
  public string? PhoneNumber { get; set; }

  /// <summary>
  /// Custom attribute values by name, mapped to the single Keycloak attribute of that
  /// name. String values only.
  /// </summary>
  public Dictionary<string, string>? Attributes { get; set; }
}
