namespace TELTATRO.Identity.Client.Tenancy;

/// <summary>Fails a sign-in whose principal names no tenant.</summary>
public class TenantNotResolvedException(string message) : Exception(message);
