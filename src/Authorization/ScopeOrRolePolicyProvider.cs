/*
 * Builds a policy for any name the base provider doesn't know, requiring that name as scope or
 * role from the OIDC authority, and stores it in the shared authorization options.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;
using TELTATRO.Identity.Client.Configuration;

namespace TELTATRO.Identity.Client.Authorization;

public class ScopeOrRolePolicyProvider : DefaultAuthorizationPolicyProvider
{
    private readonly AuthorizationOptions _authOptions;
    private readonly OIDCConfiguration _oidcConfig;
    private static readonly object LockObject = new();

    public ScopeOrRolePolicyProvider(IOptions<AuthorizationOptions> options, OIDCConfiguration oidcConfig)
        : base(options)
    {
        _authOptions = options.Value;
        _oidcConfig = oidcConfig;
    }

    public override async Task<AuthorizationPolicy?> GetPolicyAsync(string policyName)
    {
        // Registered policies win, so a name is built here only when this returns null.
        var defaultPolicy = await base.GetPolicyAsync(policyName);
        if (defaultPolicy != null)
        {
            return defaultPolicy;
        }

        var policy = new AuthorizationPolicyBuilder()
            .AddRequirements(new HasScopeOrRoleRequirement(policyName, _oidcConfig.Authority))
            .Build();

        // The lock is static and shared by every instance, and the re-check inside it keeps the
        // first stored policy when two requests race.
        lock (LockObject)
        {
            if (_authOptions.GetPolicy(policyName) == null)
            {
                _authOptions.AddPolicy(policyName, policy);
            }
        }

        return policy;
    }
}
