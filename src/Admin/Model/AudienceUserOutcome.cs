namespace TELTATRO.Identity.Client.Admin.Model;

public enum AudienceUserOutcome
{
  Created,
  AccountAlreadyExists,
  UserCreationFailed,
  TeamMembershipFailed,
  RoleGrantFailed
}
