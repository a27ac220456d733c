namespace TELTATRO.Identity.Client.AudienceGrant;

/// <summary>
/// Options for the audience-grant call - where the Identity service lives and the caller's own
/// key (the caller holds it; the Identity server stores only its SHA-256).
/// </summary>
public sealed class AudienceGrantClientOptions
{
    /// <summary>The base address of the Identity service the call is made to.</summary>
    public required Uri BaseAddress { get; init; }

    /// <summary>
    /// This deployment's caller key, presented on every call. The caller's own
    /// key - not the Identity server's per-service internal client key
    /// (<c>BearerAuthenticationOptions.InternalClient</c>). A 403 answer names a deployment fault,
    /// a 429 the backoff (those two answers specifically).
    /// </summary>
    public required string CallerKey { get; init; }

    /// <summary>The header the key travels on.</summary>
    public string CallerKeyHeaderName { get; init; } = "X-API-KEY";

    /// <summary>
    /// The call deadline. The HttpClient default of 100 seconds is a hang risk on an interactive
    /// path - a dependency that accepts the connection and stalls ties the caller's worker up while
    /// there is no user for the wait to serve.
    /// </summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(10);
}
