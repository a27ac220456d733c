/*
 * Immutable values the refusal page handler resolves for one request and passes to
 * SignInRefusalPageWriter; the texts are already merged with defaults, and the antiforgery pair
 * feeds the sign-out form.
 */
using Microsoft.AspNetCore.Antiforgery;

namespace TELTATRO.Identity.Client.SignInRefusal;

internal sealed class PageContent
{
    public required SignInRefusalOptions Options { get; init; }

    public required string Heading { get; init; }

    public required string Body { get; init; }

    public required string NextStep { get; init; }

    public string? AudienceName { get; init; }

    public SignInRefusalAudienceLink? Portal { get; init; }

    public string? RetryAddress { get; init; }

    public required string SignOutAction { get; init; }

    public required string AntiforgeryFieldName { get; init; }

    public required string AntiforgeryToken { get; init; }
}
