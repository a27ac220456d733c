/*
 * A role's ID and name, both starting empty; the description may be null.
 */
namespace TELTATRO.Identity.Client.Admin.Model;

public class IdentityRole
{
  public string ID { get; set; } = string.Empty;
  public string Name { get; set; } = string.Empty;
  public string? Description { get; set; }
}
