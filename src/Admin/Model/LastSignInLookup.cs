namespace TELTATRO.Identity.Client.Admin.Model;

/// <summary>
/// Last sign-in instants keyed by user ID, with the IDs the lookup could not cover.
/// The two are kept apart on purpose: a known ID absent from ByUserID has never signed in
/// (a legitimate answer), while an ID in UnavailableUserIDs had no readable answer at all
/// and must show as unknown, never as a date that is not there.
/// </summary>
public sealed record LastSignInLookup(
  IReadOnlyDictionary<string, DateTimeOffset?> ByUserID,
  IReadOnlyList<string> UnavailableUserIDs)
{
  /// <summary>
  /// A lookup in which nothing could be read. Every ID lands in UnavailableUserIDs,
  /// so a caller can never mistake a wholly unavailable read for "none of these have signed in".
  /// </summary>
  public static LastSignInLookup AllUnavailable(string[] userIDs)
  {
    // Distinct keeps each ID once, comparing case-sensitively, so "a" and "A" stay separate. An
    // empty array gives an empty lookup.
    return new LastSignInLookup(
      new Dictionary<string, DateTimeOffset?>(),
      userIDs.Distinct().ToArray());
  }
}
