// Stands in for the maker's common library: the tenancy members this library calls.
namespace TELTATRO.Common.Tenancy;

public class Tenant
{
    public string Code { get; set; } = string.Empty;
}

public class DataStoreConfiguration
{
    public string Name { get; set; } = string.Empty;
}

public interface ITenantCatalog
{
    IReadOnlyCollection<Tenant> AllTenants { get; }
    Task<Tenant?> GetTenantByCode(string tenantCode, CancellationToken cancellationToken);
    Task<DataStoreConfiguration?> GetDataStoreConfiguration(string tenantCode, CancellationToken cancellationToken);
}
