using TELTATRO.Identity.Client.Admin.Model;

namespace TELTATRO.Identity.Client.Admin;

/// <summary>Changes users at the identity provider.</summary>
public interface IIdentityUserCommands
{
    /// <summary>Creates the user; gives the created record with its new ID.</summary>
    Task<(bool, UserRecord?)> AddUser(UserRecord user);

    /// <summary>Updates the user's names, email, enabled flag and phone number.</summary>
    Task UpdateUser(UserRecord user);

    Task DeleteUser(string userID);

    /// <summary>Sets the password; gives the provider's refusal messages, empty when accepted.</summary>
    Task<IReadOnlyList<string>> ChangePassword(string userID, string newPassword);

    Task<(bool, string?)> AddUserRole(string userID, string roleID);

    Task<(bool, string?)> RemoveUserRole(string userID, string roleID);

    /// <summary>Adds a value to the user's attribute of that type.</summary>
    Task<(bool, string?)> AddUserClaim(string userID, string claimType, string claimValue);

    /// <summary>Removes every value of the user's attribute of that type.</summary>
    Task RemoveUserClaim(string userID, string claimID);

    Task UnlockUser(string userID);

    Task SetEmail(string userID, string email);

    Task SetPhoneNumber(string userID, string phoneNumber);

    /// <summary>Changes the given profile fields; gives the user's claims as stored after.</summary>
    Task<IdentityClaim[]> UpdateUserProfile(string userID, UserProfileUpdate profile);

    /// <summary>Removes the user from the tenant's organization; an unknown tenant is a success.</summary>
    Task<bool> RemoveUserFromTenant(string userID, string tenantCode);

    /// <summary>Adds the user to the tenant's organization.</summary>
    Task<(bool, string?)> AddUserToTenant(string userID, string tenantCode);
}
