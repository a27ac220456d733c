using System.Linq;

namespace TELTATRO.Identity.Client.Configuration
{
	/// <summary>
	/// The defaulted string members are empty rather than null until configuration binds them.
	/// </summary>
	public class OIDCConfiguration
	{
		public string Authority { get; set; } = string.Empty;
		public string ClientID { get; set; } = string.Empty;
		public string ClientSecret { get; set; } = string.Empty;

		/// <summary>Confidential client used by the service-client (client_credentials) credential,
		/// a separate identity from the interactive code-flow <see cref="ClientID"/>.</summary>
		public string AdminClientID { get; set; } = string.Empty;
		/// <summary>Secret for <see cref="AdminClientID"/>; treated as a secret in config.</summary>
		public string AdminClientSecret { get; set; } = string.Empty;
		public string? TokenEndpoint { get; set; }
		public string ResponseType { get; set; }
		public bool UsePkce { get; set; }
		public string? ProviderHint { get; set; }
		public string[] Scopes { get; set; }
		public string CallbackPath { get; set; }
		public bool DisablePushedAuthorization { get; set; } = false;

		/// <summary>
		/// The path the OIDC handler registers for the signed-out callback, which the identity
		/// provider returns to after signing the user out. When null the library default (under
		/// the remote sign-out path) applies.
		/// </summary>
		public string? SignedOutCallbackPath { get; set; }

		/// <summary>
		/// Authority used for the service-client token, when that credential lives at a different
		/// realm than the interactive <see cref="Authority"/>. Keycloak is one-realm-per-token,
		/// so the admin call inside a tenant context needs master (or the app's own realm);
		/// a token issuer resolves per-realm and leaves this null. Falls back to <see cref="Authority"/>.
		/// </summary>
		public string? AdminAuthority { get; set; }

		/// <summary>
		/// Base URL of the provider's admin/management API, which may live on a different
		/// host than the auth endpoints (e.g. Keycloak 26 serves /admin/realms/{realm} on
		/// the HTTPS listener, not the management port). When null it is derived from
		/// <see cref="AdminAuthority"/> or <see cref="Authority"/> (Keycloak:
		/// authority = &lt;base&gt;/realms/{realm} becomes &lt;base&gt;/admin/realms/{realm}).
		/// </summary>
		public string? AdminAPIBaseURL { get; set; }

		/// <summary>Token endpoint used by the interactive code flow: the configured URL if set,
		/// otherwise discovered from the provider hint and authority.</summary>
		public string GetTokenEndpoint()
		{
			if (!string.IsNullOrWhiteSpace(TokenEndpoint))
			{
				// A configured endpoint is returned verbatim and wins over the provider hint.
				return TokenEndpoint!;
			}

			string authority = Authority.TrimEnd('/');
			// The hint is matched case-insensitively. A null or unrecognised hint gets the
			// Keycloak-style path.
			return ProviderHint?.ToLowerInvariant() switch
			{
				"identityserver" or "identityserver4" or "duende" => authority + "/connect/token",
				"keycloak" => authority + "/protocol/openid-connect/token",
				"azuread" or "entra" or "microsoft" => authority + "/oauth2/v2.0/token",
				_ => authority + "/protocol/openid-connect/token"
			};
		}

		/// <summary>Token endpoint the service-client credential authenticates against — same
		/// discovery rules as <see cref="GetTokenEndpoint"/>, but on the admin authority so the
		/// call works when that realm differs from the caller's interactive one.</summary>
		public string GetAdminTokenEndpoint()
		{
			// A blank AdminAuthority falls back to Authority. TokenEndpoint is not consulted here.
			string authority = (!string.IsNullOrWhiteSpace(AdminAuthority) ? AdminAuthority! : Authority).TrimEnd('/');
			return ProviderHint?.ToLowerInvariant() switch
			{
				"identityserver" or "identityserver4" or "duende" => authority + "/connect/token",
				"keycloak" => authority + "/protocol/openid-connect/token",
				"azuread" or "entra" or "microsoft" => authority + "/oauth2/v2.0/token",
				_ => authority + "/protocol/openid-connect/token"
			};
		}

		/// <summary>Base URL of the admin/management API.
		/// When <see cref="AdminAPIBaseURL"/> is set, returns it. Otherwise derives it from the
		/// admin authority using provider-specific URL patterns.
		/// Throws <see cref="InvalidOperationException"/> when the URL cannot be derived for the
		/// configured provider hint.</summary>
		public string GetAdminAPIBaseURL()
		{
			if (!string.IsNullOrWhiteSpace(AdminAPIBaseURL))
			{
				// An explicit URL wins over derivation for any provider; only its trailing slash
				// is removed.
				return AdminAPIBaseURL!.TrimEnd('/');
			}

			string authority = (!string.IsNullOrWhiteSpace(AdminAuthority) ? AdminAuthority! : Authority).TrimEnd('/');

			// Keycloak: authority is <base>/realms/{realm}; derive <base>/admin/realms/{realm}.
			if (ProviderHint?.Equals("keycloak", StringComparison.OrdinalIgnoreCase) == true)
			{
				// A relative or malformed authority makes this throw a UriFormatException rather
				// than the error below.
				var uri = new Uri(authority);
				// Segments: ["/", "realms", "{realm}", ...]
				string[] segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
				int realmsIndex = Array.IndexOf(segments, "realms");
				if (realmsIndex >= 0 && realmsIndex + 1 < segments.Length)
				{
					string realm = segments[realmsIndex + 1];
					// Construct <scheme>://<host>[:<port>][/<base path>]/admin/realms/<realm>
					string basePath = string.Concat(segments.Take(realmsIndex).Select(s => "/" + s));
					return $"{uri.Scheme}://{uri.Authority}{basePath}/admin/realms/{realm}";
				}
			}

			// This is reached for every non-Keycloak hint and for a Keycloak authority lacking
			// "realms/{realm}".
			throw new InvalidOperationException(
				$"Cannot derive admin API base URL for provider '{ProviderHint}'. " +
				"Set AdminAPIBaseURL explicitly.");
		}
	}
}
