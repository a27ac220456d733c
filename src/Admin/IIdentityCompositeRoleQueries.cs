using TELTATRO.Identity.Client.Admin.Model;

namespace TELTATRO.Identity.Client.Admin;

/// <summary>Reads what composite roles hold.</summary>
public interface IIdentityCompositeRoleQueries
{
    /// <summary>Every role each composite holds, directly or through nested composites.</summary>
    Task<IDictionary<string, IdentityRole[]>> GetCompositeRoleContents(string[] roleIDs);
}
