using TELTATRO.Identity.Client.Admin.Model;

namespace TELTATRO.Identity.Client.Admin;

/// <summary>Reads the user directory without the holders of hidden roles.</summary>
public interface IIdentityUserDirectoryQueries
{
    /// <summary>The members of the tenants, each once, without holders of the excluded roles.</summary>
    Task<UserRecord[]> GetTenantUsersExcludingRoles(string[] tenantCodes, string[] excludedRoleNames);

    /// <summary>Up to pageSize users matching the search text, without holders of the excluded roles.</summary>
    Task<UserRecord[]> FindUsersExcludingRoles(string searchText, string[] excludedRoleNames, int pageSize = 100);

    /// <summary>Tells whether an account may be added for the email to the tenants.</summary>
    Task<AddUserCheck> CheckEmailForAdd(string email, string[] tenantCodes, string[] excludedRoleNames);
}
