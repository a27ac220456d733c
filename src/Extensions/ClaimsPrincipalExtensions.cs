using System.Security.Claims;

namespace TELTATRO.Identity.Client.Extensions
{
	/// <summary>
	/// Both methods return the first matching claim's value, or null when it is absent.
	/// </summary>
	public static class ClaimsPrincipalExtensions
	{
		/// <summary>
		/// Returns the canonical identity subject number, or null when absent. <c>sub</c> is the OIDC
		/// subject claim; the SAML nameidentifier URI is the fallback for the legacy identity
		/// convention in which the number travelled there.
		/// </summary>
		public static string? GetUserID(this ClaimsPrincipal principal)
			=> principal.FindFirstValue("sub") ??
				principal.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier");

		/// <summary>
		/// This reads the OIDC "name" claim only, with no fallback.
		/// </summary>
		public static string? GetUserDisplayName(this ClaimsPrincipal principal)
			=> principal.FindFirstValue("name");
	}
}
