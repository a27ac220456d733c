using System.Net.Http.Json;
using TELTATRO.Common.Logging;
using TELTATRO.Identity.Client.Admin;
using TELTATRO.Identity.Client.Admin.Model;

namespace TELTATRO.Identity.Client.AudienceGrant;

/// <summary>
/// Audience user creation that goes through the Grant Service: the account is
/// created here, and the audience role is granted there.
/// </summary>
public sealed class GrantServiceAudienceUserCommands : IIdentityAudienceUserCommands
{
  private IIdentityUserCommands userCommands;
  private IIdentityUserQueries userQueries;
  private HttpClient grantClient;
  private IErrorLogger errorLogger;

  /// <summary>
  /// A grant result that is not confirmed is reported as RoleGrantFailed throughout this class.
  /// </summary>
  private const AudienceGrantOutcome NotConfirmed = AudienceGrantOutcome.RoleGrantFailed;

  public GrantServiceAudienceUserCommands(IIdentityUserCommands userCommands,
    IIdentityUserQueries userQueries,
    HttpClient grantClient,
    IErrorLogger errorLogger)
  {
    this.userCommands = userCommands;
    this.userQueries = userQueries;
    this.grantClient = grantClient;
    this.errorLogger = errorLogger;
  }

  public async Task<AudienceUserResult> AddAudienceUser(AudienceUserRequest request)
  {
    ArgumentNullException.ThrowIfNull(request);
    var user = request.User;

    var created = await CreateUser(user);
    if (created == null)
      // No user created. The email/username check tells a clash apart from any
      // other creation failure.
      return new AudienceUserResult(await IsAccountTaken(user)
          ? AudienceUserOutcome.AccountAlreadyExists
          : AudienceUserOutcome.UserCreationFailed,
        null,
        false);

    // CreateUser returns only users with a non-empty ID, so the grant always names a real account.
    var grant = await Grant(created.ID);
    if (grant == AudienceGrantOutcome.Granted)
      return new AudienceUserResult(AudienceUserOutcome.Created, created, false);

    // Only MembershipFailed is reported separately. Any other outcome that is not Granted is
    // reported as a role-grant failure.
    var failedStep = grant == AudienceGrantOutcome.MembershipFailed
      ? AudienceUserOutcome.TeamMembershipFailed
      : AudienceUserOutcome.RoleGrantFailed;
    // The new account is removed so a failed grant does not leave a user without the audience
    // role.
    return await DeleteAfterFailure(failedStep, created);
  }

  /// <summary>
  /// Grants an existing user into this audience.
  /// </summary>
  public Task<AudienceGrantOutcome> GrantAudience(string userID,
    string audienceRoleName,
    string tenantCode)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(userID);

    // The role name and tenant code are not sent; the grant carries the user ID only.
    return Grant(userID);
  }

  // Creation can fail on the transport as well as by refusing; both come back as null.
  private async Task<UserRecord?> CreateUser(UserRecord user)
  {
    try
    {
      // Exceptions other than HTTP failures and cancellations pass through to the caller.
      var (created, createdUser) = await userCommands.AddUser(user);
      if (!created)
        return null;

      // A creation that names no user counts as a failure too.
      if (string.IsNullOrEmpty(createdUser?.ID))
      {
        errorLogger.AddToErrorLog("Audience user creation named no created user", LogMetaData.None);
        return null;
      }

      return createdUser;
    }
    catch (Exception caught) when (IsTransportFailure(caught))
    {
      errorLogger.AddToErrorLog($"Audience user creation failed: {caught.Message}", LogMetaData.None);
      return null;
    }
  }

  // A taken email/username is found by looking the user up in the directory: a hit
  // on the email or the username means the account already exists. A transport
  // failure in the check answers false, so the outcome stays UserCreationFailed.
  private async Task<bool> IsAccountTaken(UserRecord user)
  {
    try
    {
      // The lookup uses the email when there is one, otherwise the username.
      var candidates = await userQueries.GetUsers(user.Email ?? user.UserName, 100);
      // SameName never matches a blank value, so an account with no email can only clash on its
      // username.
      return candidates.Any(match => SameName(match.Email, user.Email) ||
        SameName(match.UserName, user.UserName));
    }
    catch (Exception caught) when (IsTransportFailure(caught))
    {
      errorLogger.AddToErrorLog(
        $"Audience user creation failed, and the existing-account check failed too: {caught.Message}",
        LogMetaData.None);
      return false;
    }
  }

  // A timeout is retried once; any other transport failure or an unreadable body
  // counts as not confirmed.
  private async Task<AudienceGrantOutcome> Grant(string userID)
  {
    var attempt = 1;
    while (true)
    {
      try
      {
        // A retry posts the same request again, so the grant service receives it twice if the
        // first one arrived.
        return await PostGrant(userID);
      }
      catch (TaskCanceledException caught) when (attempt == 1)
      {
        errorLogger.AddToErrorLog($"Audience grant for user {userID} ran out of time, retrying once: {caught.Message}",
          LogMetaData.None);
        attempt++;
      }
      catch (Exception caught) when (IsTransportFailure(caught) || caught is System.Text.Json.JsonException)
      {
        errorLogger.AddToErrorLog($"Audience grant for user {userID} was not confirmed: {caught.Message}",
          LogMetaData.None);
        return NotConfirmed;
      }
    }
  }

  private async Task<AudienceGrantOutcome> PostGrant(string userID)
  {
    using var response = await grantClient.PostAsJsonAsync("api/identity/audience-grants",
      new AudienceGrantRequest(userID));

    if (!response.IsSuccessStatusCode)
    {
      errorLogger.AddToErrorLog($"Audience grant for user {userID} was refused: {(int)response.StatusCode} {response.StatusCode}",
        LogMetaData.None);
      return NotConfirmed;
    }

    var body = await response.Content.ReadFromJsonAsync<AudienceGrantResponse>();
    // Enum.IsDefined rejects a numeric outcome that the enum does not name. Without it such a
    // value would be returned as if it were a real outcome.
    if (body == null || !Enum.IsDefined(body.Outcome))
    {
      errorLogger.AddToErrorLog($"Audience grant for user {userID} answered without an outcome",
        LogMetaData.None);
      return NotConfirmed;
    }

    return body.Outcome;
  }

  private async Task<AudienceUserResult> DeleteAfterFailure(AudienceUserOutcome failedStep, UserRecord user)
  {
    try
    {
      await userCommands.DeleteUser(user.ID);
      // The user is dropped from the result because it no longer exists.
      return new AudienceUserResult(failedStep, null, true);
    }
    catch (Exception caught) when (IsTransportFailure(caught))
    {
      errorLogger.AddToErrorLog($"Audience cleanup could not delete user {user.ID}: {caught.Message}",
        LogMetaData.None);
      // The user is returned with IsUserDeleted false so the caller can still find the account
      // that was left behind.
      return new AudienceUserResult(failedStep, user, false);
    }
  }

  private static bool SameName(string? found, string? wanted)
  {
    // The comparison is ordinal and ignores case, so "Ann@x" matches "ann@x".
    return !string.IsNullOrWhiteSpace(wanted)
      && string.Equals(found, wanted, StringComparison.OrdinalIgnoreCase);
  }

  private static bool IsTransportFailure(Exception exception)
  {
    return exception is HttpRequestException or TaskCanceledException;
  }
}
