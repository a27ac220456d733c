namespace TELTATRO.Identity.Client.Admin.Model;

public enum AddUserCheckOutcome
{
  NoAccount,
  HiddenAccount,
  AlreadyMember,
  Restorable
}
