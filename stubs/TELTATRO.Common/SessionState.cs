// Stands in for the maker's common library: the session-state members this library calls.
using TELTATRO.Common.Tenancy;

namespace TELTATRO.Common.SessionState;

public interface IUserSessionState
{
    Task SetActiveTenant(Tenant tenant);
    Task SetActiveDataStore(DataStoreConfiguration dataStore);
}
