/*
 * One claim, a type and a value, tied to a user ID; its strings start empty, not null.
 */
namespace TELTATRO.Identity.Client.Admin.Model;

public class IdentityClaim
{
  public int ClaimID { get; set; }
  public string UserID { get; set; } = string.Empty;
  public string ClaimType { get; set; } = string.Empty;
  public string ClaimValue { get; set; } = string.Empty;
}
