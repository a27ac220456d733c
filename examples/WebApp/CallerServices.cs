using TELTATRO.Common.Logging;
using TELTATRO.Common.SessionState;
using TELTATRO.Common.Tenancy;

namespace WebApp;

/// <summary>The caller's error log: the console.</summary>
public sealed class ConsoleErrorLogger : IErrorLogger
{
    public void AddToErrorLog(string message) => Console.Error.WriteLine("[error] " + message);
    public void AddToErrorLog(string message, LogMetaData metaData) => AddToErrorLog(message);
    public void AddToErrorLog(Exception exception, string message, LogMetaData metaData) => AddToErrorLog($"{message}: {exception.Message}");
    public void AddToSystemLog(string message, LogMetaData metaData) => Console.WriteLine("[system] " + message);
}

/// <summary>The tenants and their data stores, read from the "Tenants" section of appsettings.</summary>
public sealed class AppSettingsTenantCatalog(IConfiguration configuration) : ITenantCatalog
{
    private readonly List<TenantSetting> _tenants = configuration.GetSection("Tenants").Get<List<TenantSetting>>() ?? [];

    public IReadOnlyCollection<Tenant> AllTenants => _tenants.Select(t => new Tenant { Code = t.Code }).ToList();

    public Task<Tenant?> GetTenantByCode(string tenantCode, CancellationToken cancellationToken) =>
        Task.FromResult(AllTenants.FirstOrDefault(t => t.Code == tenantCode));

    public Task<DataStoreConfiguration?> GetDataStoreConfiguration(string tenantCode, CancellationToken cancellationToken) =>
        Task.FromResult(_tenants.FirstOrDefault(t => t.Code == tenantCode) is { } tenant ? new DataStoreConfiguration { Name = tenant.DataStore } : null);

    private sealed record TenantSetting(string Code, string DataStore);
}

/// <summary>The active tenant and data store, kept in the user's session.</summary>
public sealed class SessionUserState(IHttpContextAccessor httpContextAccessor) : IUserSessionState
{
    public Task SetActiveTenant(Tenant tenant)
    {
        httpContextAccessor.HttpContext!.Session.SetString("Tenant", tenant.Code);
        return Task.CompletedTask;
    }

    public Task SetActiveDataStore(DataStoreConfiguration dataStore)
    {
        httpContextAccessor.HttpContext!.Session.SetString("DataStore", dataStore.Name);
        return Task.CompletedTask;
    }
}
