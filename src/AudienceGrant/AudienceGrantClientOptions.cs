namespace TELTATRO.Identity.Client.AudienceGrant;

/// <summary>
/// Options for the audience-grant call - where the Identity service lives and the caller's own
/// key (D-0.9.30.9-070: the caller holds it; the Identity server stores only its SHA-256).
/// </summary>
public sealed class AudienceGrantClientOptions
{
    /// <summary>The base address of the Identity service the call is made to.</summary>
    public required Uri BaseAddress { get; init; }

    /// <summary>
    /// This deployment's caller key, presented on every call (D-0.9.30.9-043). The caller's own
    /// key - not the Identity server's per-service internal client key
    /// (<c>BearerAuthenticationOptions.InternalClient</c>). A 403 answer names a deployment fault,
    /// a 429 the backoff (those two answers specifically) (D-0.9.30.9-045).
    /// </summary>
    public required string CallerKey { get; init; }

    /// <summary>The header the key travels on (PROJECT-CONVENTION §API Conventions).</summary>
    public string CallerKeyHeaderName { get; init; } = "X-API-KEY";

    /// <summary>
    /// The call deadline. The HttpClient default of 100 seconds is a hang risk on an interactive
    /// path - a dependency that accepts the connection and stalls ties the caller's worker up while
    /// there is no user for the wait to serve. The supervision design that gives a grant call the
    /// deadline an admin write has is a separate topic (D-0.9.30.10-045); this bound is the
    /// client's behaviour the slice owns.
    /// </summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(10);
}
