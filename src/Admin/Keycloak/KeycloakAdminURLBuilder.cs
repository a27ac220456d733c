/*
 * Builds Keycloak Admin REST URLs for users, roles, organizations and login events by appending a
 * fixed path and an optional query string to a base URL the caller supplies. Each method only
 * joins strings and keeps no state, so calls can come in any order. Paged overloads reuse their
 * unpaged sibling and add first and max. Search text, emails and role names pass through
 * Uri.EscapeDataString, while user and organization IDs are inserted as given.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using TELTATRO.Common.Logging;
using TELTATRO.Identity.Client.Admin.Model;

namespace TELTATRO.Identity.Client.Admin.Keycloak;

internal static class KeycloakAdminURLBuilder
{
  public static string Users(string baseURL)
  {
    return $"{baseURL}/users";
  }

  /// <summary>
  /// Paging is added to the unpaged path, so Users("B", 20, 10) gives
  /// "B/users?first=20&amp;max=10". Neither value is checked, so zero or negative numbers pass
  /// through unchanged.
  /// </summary>
  public static string Users(string baseURL, int first, int max)
  {
    return $"{Users(baseURL)}?first={first}&max={max}";
  }

  public static string User(string baseURL, string userID)
  {
    return $"{baseURL}/users/{userID}";
  }

  public static string UsersSearch(string baseURL, string searchText, int first, int max)
  {
    // The search text is escaped so spaces, ampersands or equals signs cannot split the query;
    // "a&b" becomes "a%26b".
    return $"{baseURL}/users?search={Uri.EscapeDataString(searchText)}&first={first}&max={max}";
  }

  public static string UsersByEmail(string baseURL, string email, bool exact)
  {
    // bool.ToString yields "True" or "False", so lowercasing sends exact=true or exact=false.
    return $"{baseURL}/users?email={Uri.EscapeDataString(email)}&exact={exact.ToString().ToLowerInvariant()}";
  }

  public static string UserRealmRoleMappings(string baseURL, string userID)
  {
    return $"{baseURL}/users/{userID}/role-mappings/realm";
  }

  public static string UserGroups(string baseURL, string userID)
  {
    return $"{baseURL}/users/{userID}/groups";
  }

  public static string Roles(string baseURL)
  {
    return $"{baseURL}/roles";
  }

  public static string Role(string baseURL, string roleName)
  {
    return $"{baseURL}/roles/{Uri.EscapeDataString(roleName)}";
  }

  public static string RoleByID(string baseURL, string roleID)
  {
    return $"{baseURL}/roles-by-id/{roleID}";
  }

  /// <summary>
  /// Unlike RoleByID, this method escapes the ID before it goes into the path.
  /// </summary>
  public static string RoleRealmComposites(string baseURL, string roleID)
  {
    return $"{baseURL}/roles-by-id/{Uri.EscapeDataString(roleID)}/composites/realm";
  }

  public static string RoleUsers(string baseURL, string roleName)
  {
    return $"{baseURL}/roles/{Uri.EscapeDataString(roleName)}/users";
  }

  public static string RoleUsers(string baseURL, string roleName, int first, int max)
  {
    return $"{RoleUsers(baseURL, roleName)}?first={first}&max={max}";
  }

  public static string ResetPassword(string baseURL, string userID)
  {
    return $"{baseURL}/users/{userID}/reset-password";
  }

  public static string Organizations(string baseURL)
  {
    return $"{baseURL}/organizations";
  }

  public static string Organization(string baseURL, string orgID)
  {
    return $"{Organizations(baseURL)}/{orgID}";
  }

  public static string OrganizationsSearch(string baseURL, string search, int first, int max)
  {
    return $"{Organizations(baseURL)}?search={Uri.EscapeDataString(search)}&first={first}&max={max}";
  }

  public static string OrganizationMembers(string baseURL, string orgID)
  {
    return $"{Organizations(baseURL)}/{orgID}/members";
  }

  public static string OrganizationMembers(string baseURL, string orgID, int first, int max)
  {
    return $"{OrganizationMembers(baseURL, orgID)}?first={first}&max={max}";
  }

  /// <summary>
  /// The path nests on OrganizationMembers, giving "B/organizations/{orgID}/members/{userID}", so a
  /// change to that path carries over here.
  /// </summary>
  public static string OrganizationMember(string baseURL, string orgID, string userID)
  {
    return $"{OrganizationMembers(baseURL, orgID)}/{userID}";
  }

  /// <summary>
  /// The user's newest LOGIN event only: events come newest first, and max=1 keeps one.
  /// </summary>
  public static string UserLoginEvents(string baseURL, string userID)
  {
    return $"{baseURL}/events?type=LOGIN&user={Uri.EscapeDataString(userID)}&max=1";
  }
}
