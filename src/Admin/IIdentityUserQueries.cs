using TELTATRO.Identity.Client.Admin.Model;

namespace TELTATRO.Identity.Client.Admin;

/// <summary>Reads users from the identity provider.</summary>
public interface IIdentityUserQueries
{
    /// <summary>The first page of users, or of those matching the search text.</summary>
    Task<UserRecord[]> GetUsers(string? searchText = "", int pageSize = 100);

    /// <summary>Every member of the tenant; an unknown tenant gives none.</summary>
    Task<UserRecord[]> GetUserListForTenant(string tenantCode);

    /// <summary>One user with its lock state and attributes.</summary>
    Task<UserDetail> GetUser(string userID);

    /// <summary>The user's attributes as claims.</summary>
    Task<IdentityClaim[]> GetUserClaims(string userID);

    /// <summary>The user's realm roles, without the provider's default roles.</summary>
    Task<IdentityRole[]> GetUserRoles(string userID);

    /// <summary>The user's tenant code, from its first group or its tenantcode attribute.</summary>
    Task<(bool HasTenant, string? TenantCode)> GetUserTenantClaim(string userID);

    /// <summary>Whether the user is disabled or locked out.</summary>
    Task<bool> IsUserLocked(string userID);

    /// <summary>Roles per user; a failed read gives no roles for that user.</summary>
    Task<IDictionary<string, IdentityRole[]>> GetRolesByUsers(string[] userIDs);

    /// <summary>Lock state per user; a failed read gives not locked.</summary>
    Task<IDictionary<string, bool>> GetIsLockedStateByUsers(string[] userIDs);
}
