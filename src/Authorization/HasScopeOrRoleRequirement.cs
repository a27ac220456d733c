/*
 * Holds the scope-or-role name and the issuer that a handler matches claims against; passing null
 * for either throws ArgumentNullException.
 */
using Microsoft.AspNetCore.Authorization;

namespace TELTATRO.Identity.Client.Authorization;

public class HasScopeOrRoleRequirement : IAuthorizationRequirement
{
    public string Scope { get; }
    public string Issuer { get; }

    public HasScopeOrRoleRequirement(string scopeOrRole, string issuer)
    {
        Scope = scopeOrRole ?? throw new ArgumentNullException(nameof(scopeOrRole));
        Issuer = issuer ?? throw new ArgumentNullException(nameof(issuer));
    }
}
