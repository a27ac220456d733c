using TELTATRO.Identity.Client.Admin.Model;

namespace TELTATRO.Identity.Client.Admin;

/// <summary>Creates users into an audience: the account, its tenant membership and its audience role.</summary>
public interface IIdentityAudienceUserCommands
{
    /// <summary>Creates the user and grants it the audience; a failed step leaves no new account behind.</summary>
    Task<AudienceUserResult> AddAudienceUser(AudienceUserRequest request);

    /// <summary>Grants an existing user the audience role and the tenant membership.</summary>
    Task<AudienceGrantOutcome> GrantAudience(string userID, string audienceRoleName, string tenantCode);
}
