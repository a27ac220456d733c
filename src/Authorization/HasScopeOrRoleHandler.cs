/*
 * Authorizes a requirement by trying three claim checks in turn and succeeding on the first match;
 * when none matches, it logs the user, scope and issuer and fails.
 */
using TELTATRO.Common.Logging;
using Microsoft.AspNetCore.Authorization;

namespace TELTATRO.Identity.Client.Authorization;

public class HasScopeOrRoleHandler(IErrorLogger errorLogger) : AuthorizationHandler<HasScopeOrRoleRequirement>
{
    private readonly IErrorLogger _errorLogger = errorLogger;

    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, HasScopeOrRoleRequirement requirement)
    {
        var user = context.User;

        // Check scope claim
        if (user.HasClaim(c => c.Type == requirement.Scope))
        {
            // Only the first claim of that type is read, and if its value is neither "Edit" nor
            // "View" the role and issuer checks still run.
            var scopeValue = user.Claims.First(c => c.Type == requirement.Scope).Value;
            if (scopeValue == "Edit" || scopeValue == "View")
            {
                context.Succeed(requirement);
                return Task.CompletedTask;
            }
        }

        // Check role claim
        if (user.IsInRole(requirement.Scope))
        {
            context.Succeed(requirement);
            return Task.CompletedTask;
        }

        // Check custom role claim
        if (user.HasClaim(c => c.Value == requirement.Scope && c.Issuer == requirement.Issuer))
        {
            context.Succeed(requirement);
            return Task.CompletedTask;
        }

        _errorLogger.AddToSystemLog(
            $"Authorization failed: user '{user.Identity?.Name}' missing scope/role '{requirement.Scope}' from issuer '{requirement.Issuer}'",
            LogMetaData.None);
        // Fail makes the whole authorization fail, even if another handler succeeded on this
        // requirement.
        context.Fail();
        return Task.CompletedTask;
    }
}
