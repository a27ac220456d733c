using System.Text.Json.Serialization;
using TELTATRO.Identity.Client.Admin.Model;

namespace TELTATRO.Identity.Client.AudienceGrant;

/// <summary>An audience-grant request: the user the audience role is granted to.</summary>
public sealed record AudienceGrantRequest(string UserID);

/// <summary>The outcome of an audience-grant call.</summary>
public sealed record AudienceGrantResponse([property: JsonConverter(typeof(JsonStringEnumConverter<AudienceGrantOutcome>))] AudienceGrantOutcome Outcome);

/// <summary>A target of an audience-grant call: an audience role in a tenant, both named,
/// never inferred by the callee.
/// </summary>
public sealed record AudienceGrantTarget(string AudienceRoleName, string TenantCode);
