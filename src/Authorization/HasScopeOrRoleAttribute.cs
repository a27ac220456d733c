using Microsoft.AspNetCore.Authorization;

namespace TELTATRO.Identity.Client.Authorization;

/// <summary>
/// Admits a user holding the scope (Edit or View), the role, or a claim of that value from the
/// authority: the policy is named after it, so ScopeOrRolePolicyProvider builds its requirement.
/// </summary>
public class HasScopeOrRoleAttribute(string scopeOrRole) : AuthorizeAttribute(scopeOrRole);
