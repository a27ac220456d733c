using TELTATRO.Identity.Client.Admin.Model;

namespace TELTATRO.Identity.Client.Admin;

/// <summary>Reads realm roles and their holders.</summary>
public interface IIdentityRoleQueries
{
    /// <summary>The realm roles, without the provider's default roles.</summary>
    Task<IdentityRole[]> GetRoles();

    /// <summary>The user's role names joined with ", ".</summary>
    Task<string> GetUserRolesCSV(string userID);

    /// <summary>The holders of the role, filtered by username or email when a search text is given.</summary>
    Task<UserRecord[]> GetRoleUsers(string roleID, string? searchText = null);
}
