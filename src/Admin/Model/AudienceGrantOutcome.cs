namespace TELTATRO.Identity.Client.Admin.Model;

public enum AudienceGrantOutcome
{
  Granted,
  MembershipFailed,
  RoleGrantFailed
}
