namespace TELTATRO.Identity.Client.Admin.Model;

/// <summary>
/// One creation request: the user with whatever credential it needs, and the
/// audience role the batch filled in for this row.
/// </summary>
public class AudienceUserRequest
{
  public required UserRecord User { get; init; }
  /// <summary>
  /// Both this and TenantCode are required, but the grant request sends only the user ID.
  /// </summary>
  public required string AudienceRoleName { get; init; }
  public required string TenantCode { get; init; }
}
