namespace TELTATRO.Identity.Client.Admin;

/// <summary>Registers tenants as organizations at the identity provider.</summary>
public interface IIdentityTenantCommands
{
    /// <summary>Creates the tenant's organization, noting the parent in its description.</summary>
    Task RegisterTenant(string tenantCode, string? parentTenantCode = null);

    /// <summary>Deletes the tenant's organization; an unknown tenant is a no-op.</summary>
    Task UnregisterTenant(string tenantCode);
}
