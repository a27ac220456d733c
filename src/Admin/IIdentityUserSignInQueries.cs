using TELTATRO.Identity.Client.Admin.Model;

namespace TELTATRO.Identity.Client.Admin;

/// <summary>Reads when users last signed in.</summary>
public interface IIdentityUserSignInQueries
{
    /// <summary>The last sign-in of each user; see <see cref="LastSignInLookup"/>.</summary>
    Task<LastSignInLookup> GetLastSignIns(string[] userIDs);
}
