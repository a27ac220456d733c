using System.Security.Claims;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Microsoft.IdentityModel.JsonWebTokens;
using Newtonsoft.Json.Linq;
using TELTATRO.Common.Logging;
using TELTATRO.Common.Tenancy;
using TELTATRO.Common.SessionState;
using TELTATRO.Identity.Client.Admin;
using TELTATRO.Identity.Client.AccessToken;
using TELTATRO.Identity.Client.Admin.Keycloak;
using TELTATRO.Identity.Client.Configuration;
using TELTATRO.Identity.Client.IdentityCallbacks;
using TELTATRO.Identity.Client.SignInRefusal;
using TELTATRO.Identity.Client.Token;
using TELTATRO.Identity.Client.Tenancy;
using TELTATRO.Identity.Client.TokenHandlers;

namespace TELTATRO.Identity.Client.StartupExtensions
{
    /// <summary>
    /// Startup extension methods: bearer-only authentication for APIs, cookie plus OpenID Connect
    /// for web hosts, named HttpClients carrying client, user or admin tokens, and the admin query
    /// and command services.
    /// </summary>
    public static class IdentityClientExtensions
    {
        /// <summary>
        /// Registers TELTATRO API authentication (Bearer token only, no cookie schemes).
        /// Use this for API/backend projects that do not serve HTML pages.
        /// </summary>
        /// <param name="services">The service collection to add services to.</param>
        /// <returns>The service collection for chaining.</returns>
        public static IServiceCollection AddB3ApiAuthentication(
            this IServiceCollection services,
            OIDCConfiguration oidcConfiguration)
        {
            // This rejects a missing configuration before anything is registered.
            if (oidcConfiguration == null) throw new ArgumentNullException(nameof(oidcConfiguration));

            services.AddSingleton(oidcConfiguration);
            services.AddSingleton<ClientCredentialsTokenProvider>();
            services.AddTransient<BearerTokenDelegatingHandler>();
            services.AddHttpContextAccessor();

            // AccessTokenProvider infrastructure (scoped — resolved per-request)
            services.AddScoped<AccessToken.IAccessTokenProviderFactory, AccessTokenProviderFactory>();

            services.AddAuthentication(options =>
            {
                // With no cookie scheme, an unauthenticated request gets a bearer challenge (401)
                // rather than a redirect.
                options.DefaultAuthenticateScheme = JwtBearerDefaults.AuthenticationScheme;
                options.DefaultChallengeScheme = JwtBearerDefaults.AuthenticationScheme;
            })
                .AddJwtBearer(options =>
                {
                    options.Authority = oidcConfiguration.Authority;
                    // This uses the same localhost rule as the web scheme.
                    options.RequireHttpsMetadata = !oidcConfiguration.Authority.Contains("localhost", StringComparison.OrdinalIgnoreCase);
                    options.TokenValidationParameters = new TokenValidationParameters
                    {
                        ValidateIssuer = true,
                        ValidateAudience = true,
                        ValidAudience = oidcConfiguration.ClientID,
                        ValidateLifetime = true,
                        NameClaimType = "preferred_username",
                        RoleClaimType = "role"
                    };

                    // Map nested role claims from the provider's token format
                    options.Events = new JwtBearerEvents
                    {
                        OnTokenValidated = ctx =>
                        {
                            // Role mapping must run before the organization step. Both run after
                            // signature and lifetime checks, so the principal is set.
                            if (IsKeycloak(oidcConfiguration))
                                MapKeycloakRoleClaims(ctx.Principal!);

                            // Unwrap b3:organization arrays into b3:tenant entries (multi-value)
                            MapOrganizationClaims(ctx.Principal!);

                            return Task.CompletedTask;
                        }
                    };
                });

            // Replace the default authorization policy provider with one that
            // resolves scope-based policy names (e.g. "data:user_information")
            // on the fly, converting them to RequireClaim("scope", ...) checks.
            // Also registers the HasScopeOrRoleHandler that enables per-action
            // dual-check authorization via the [HasScopeOrRole] attribute.
            AddAuthorizationInfrastructure(services);

            return services;
        }

        /// <summary>
        /// Registers TELTATRO authentication with cookie sign-in and OpenID Connect challenge.
        /// Sets up cookie authentication, OpenID Connect for challenges, and all
        /// Keycloak-specific configuration (token validation, role mapping, scopes).
        /// </summary>
        /// <param name="services">The service collection to add authentication services to.</param>
        /// <param name="oidcConfiguration">OIDC settings (authority, clientId, etc.).</param>
        /// <param name="identityClientCallbacks">Optional callbacks into MVC for additional token/account handling.</param>
        /// <returns>The service collection for chaining.</returns>
        public static IServiceCollection AddB3WebAuthentication(
            this IServiceCollection services,
            OIDCConfiguration oidcConfiguration,
            IdentityClientCallbacks? identityClientCallbacks = null)
        {
            // This rejects a missing configuration before anything is registered.
            if (oidcConfiguration == null) throw new Exception("Missing oidcConfiguration");

            services.AddSingleton(oidcConfiguration);
            services.AddSingleton<ClientCredentialsTokenProvider>();
            services.AddTransient<BearerTokenDelegatingHandler>();
            services.AddSingleton<UserTokenRefresher>();
            services.AddHttpContextAccessor();

            // MVC handler for authenticated calls on behalf of the current user
            services.AddTransient<UserBearerTokenDelegatingHandler>();

            // AccessTokenProvider infrastructure (scoped — resolved per-request)
            services.AddScoped<AccessToken.IAccessTokenProviderFactory, AccessTokenProviderFactory>();

            // This clears a static map, so it affects every JsonWebTokenHandler in the process,
            // including the JWT bearer path of AddB3ApiAuthentication. With the map empty, short
            // claim names such as "preferred_username" and "role" stay as sent instead of being
            // rewritten to long URI claim types, which is what the NameClaimType and RoleClaimType
            // settings rely on.
            JsonWebTokenHandler.DefaultInboundClaimTypeMap.Clear();

            // A null ResponseType means the authorization code flow, which also turns PKCE on
            // below.
            var responseType = oidcConfiguration.ResponseType ?? "code";

            services.AddAuthentication(options =>
            {
                options.DefaultScheme = CookieAuthenticationDefaults.AuthenticationScheme;
                options.DefaultChallengeScheme = OpenIdConnectDefaults.AuthenticationScheme;
            })
                .AddCookie(CookieAuthenticationDefaults.AuthenticationScheme, options =>
                {
                    // Validate the cookie principal.  When the cookie identity does not
                    // use RoleClaimType = "role", rebuild the ClaimsIdentity with
                    // "preferred_username" / "role" claim types so that HttpContext
                    // .User.IsInRole() continues to work, then let the token refresher
                    // validate the principal.
                    options.Events = new CookieAuthenticationEvents
                    {
                        OnValidatePrincipal = ctx =>
                        {
                            // Keycloak nested roles are mapped during OpenIdConnect OnTokenValidated.
                            if (ctx.Principal?.Identity is ClaimsIdentity ci && ci.RoleClaimType != "role")
                            {
                                // Claims are copied into a new identity because RoleClaimType
                                // cannot be changed on an existing one. Only this identity is
                                // kept, so any further identities on the principal are dropped.
                                // ReplacePrincipal alone does not rewrite the stored cookie.
                                var fixedIdentity = new ClaimsIdentity(
                                    ci.Claims.ToList(),
                                    ci.AuthenticationType,
                                    nameType: "preferred_username",
                                    roleType: "role");
                                ctx.ReplacePrincipal(new ClaimsPrincipal(fixedIdentity));
                            }
                            // This must come after the rebuild so the refresher validates the
                            // corrected principal. The refresher is a singleton resolved from
                            // request services.
                            return ctx.HttpContext.RequestServices.GetRequiredService<UserTokenRefresher>().ValidatePrincipal(ctx);
                        }
                    };
                    // Wrap the chunking cookie manager so auth-cookie sizes are watched.
                    options.CookieManager = new SignInCookieSizeWatch(new ChunkingCookieManager());
                })
                .AddOpenIdConnect(OpenIdConnectDefaults.AuthenticationScheme, options =>
                {
                    options.Authority = oidcConfiguration.Authority;
                    options.ClientId = oidcConfiguration.ClientID;
                    options.ClientSecret = oidcConfiguration.ClientSecret;
                    options.ResponseType = responseType;
                    // Saving tokens puts them in AuthenticationProperties, which is where
                    // GetTokenAsync("id_token") at sign-out reads them. OnTicketReceived trims the
                    // set before the cookie is written.
                    options.SaveTokens = true;
                    options.GetClaimsFromUserInfoEndpoint = true;
                    // Strip bulky claims from the OIDC user-info JSON so they
                    // do not land in the auth cookie.
                    foreach (var droppedClaimType in SignInCookieContents.DroppedClaimTypes)
                        options.ClaimActions.DeleteClaim(droppedClaimType);
                    // Any authority containing "localhost" anywhere, in any case, allows discovery
                    // metadata over plain http.
                    options.RequireHttpsMetadata = !oidcConfiguration.Authority.Contains("localhost", StringComparison.OrdinalIgnoreCase);

                    // PKCE is always applied for response_type=code; the config flag
                    // lets callers opt in regardless of flow type.
                    options.UsePkce = oidcConfiguration.UsePkce || responseType == "code";

                    // Allow callers to override the OIDC callback path so that the
                    // authorization response can be handled at their own path instead
                    // of the default /signin-oidc.
                    if (oidcConfiguration.CallbackPath != null)
                        options.CallbackPath = new Microsoft.AspNetCore.Http.PathString(oidcConfiguration.CallbackPath);

                    if (oidcConfiguration.SignedOutCallbackPath != null)
                        options.SignedOutCallbackPath = new Microsoft.AspNetCore.Http.PathString(oidcConfiguration.SignedOutCallbackPath);

                    // Allow callers to turn off pushed authorization requests.
                    if (oidcConfiguration.DisablePushedAuthorization)
                    {
                        options.PushedAuthorizationBehavior = Microsoft.AspNetCore.Authentication.OpenIdConnect.PushedAuthorizationBehavior.Disable;
                        Console.WriteLine("[TELTATRO.Identity] PushedAuthorization DISABLED via config.");
                    }

                    // This runs each time the options are built, not per request.
                    Console.WriteLine($"[TELTATRO.Identity] OIDC SignedOutCallbackPath = '{options.SignedOutCallbackPath}' | RemoteSignOutPath = '{options.RemoteSignOutPath}'");

                    // Sanity guard: if SignedOutCallbackPath == RemoteSignOutPath, move
                    // RemoteSignOutPath to an explicit, distinct endpoint.
                    if (options.SignedOutCallbackPath == options.RemoteSignOutPath)
                    {
                        Console.WriteLine("[TELTATRO.Identity] WARNING: SignedOutCallbackPath collides with RemoteSignOutPath — moving RemoteSignOutPath to '/signout-remote-oidc'");
                        options.RemoteSignOutPath = new Microsoft.AspNetCore.Http.PathString("/signout-remote-oidc");
                    }

                    // Only claim types are set. Giving the signed-in identity RoleClaimType "role"
                    // is what lets OnValidatePrincipal skip the rebuild for new cookies.
                    options.TokenValidationParameters = new TokenValidationParameters
                    {
                        NameClaimType = "preferred_username",
                        RoleClaimType = "role"
                    };

                    // Clearing the defaults makes the scope list exactly what is added here,
                    // followed by any configured Scopes. Null Scopes adds nothing.
                    options.Scope.Clear();
                    options.Scope.Add("openid");
                    options.Scope.Add("profile");

                    // Keycloak's standard "roles" client scope controls whether
                    // the realm_access JWT claim is embedded into the access token.
                    if (IsKeycloak(oidcConfiguration))
                        options.Scope.Add("roles");

                    if (oidcConfiguration.Scopes != null)
                    {
                        foreach (var s in oidcConfiguration.Scopes)
                            options.Scope.Add(s);
                    }

                    options.Events = new OpenIdConnectEvents
                    {
                        OnTokenValidated = async ctx =>
                        {
                            // Keycloak delivers realm_access.roles as a nested JSON
                            // claim.  Map those values into standard `role` claims so
                            // User.IsInRole() works.
                            if (IsKeycloak(oidcConfiguration))
                                MapKeycloakRoleClaims(ctx);

                            // Unwrap b3:organization arrays into b3:tenant entries (multi-value)
                            MapOrganizationClaims(ctx.Principal!);

                            // Log all claims for debugging
                            LogUserClaims(ctx);

                            // This runs after claim mapping and logging, so the claims are logged
                            // even when the tenant step refuses the sign-in. context.Fail does not
                            // end this handler, so the callback below still runs after a refusal.
                            await SaveTenantCodeAndDataStoreNameInUserSession(ctx);

                            // Optional MVC-specific callbacks into the consuming application
                            if (identityClientCallbacks != null)
                                await identityClientCallbacks.TokenValidatedAdditionalHandler(ctx);
                        },

                        // ---- Sign-in OIDC callback debug -------------------------------
                        OnRedirectToIdentityProvider = ctx =>
                        {
                            // The flag is stored in this request's Items, so it lasts only for the
                            // current request.
                            ctx.HttpContext.Items["TELTATRO.Identity.Client.SignInRefusal.SignInRedirectStarted"] = true;

                            var req = ctx.HttpContext.Request;
                            Console.WriteLine($"[TELTATRO.Identity] OIDC Challenge — scheme={req.Scheme} host={req.Host} path={req.Path}");
                            Console.WriteLine("[TELTATRO.Identity] OIDC redirect_uri=" + ctx.ProtocolMessage.RedirectUri);
                            Console.WriteLine($"[TELTATRO.Identity] X-Forwarded-Proto={req.Headers["X-Forwarded-Proto"]} X-Forwarded-Host={req.Headers["X-Forwarded-Host"]}");

                            return Task.CompletedTask;
                        },

                        // ---- Sign-out: attach id_token_hint so Keycloak can end the session
                        OnRedirectToIdentityProviderForSignOut = async ctx =>
                        {
                            // Prefer the id_token stashed on HttpContext.Items during a
                            // refused sign-in; fall back to GetTokenAsync otherwise.
                            var idToken = ctx.HttpContext.Items["TELTATRO.Identity.Client.SignInRefusal.IDToken"] as string
                                          ?? await ctx.HttpContext.GetTokenAsync("id_token");

                            // With no id_token to send, client_id is sent when refusal handling is
                            // enabled, so the provider can still identify the client for the
                            // logout request.
                            if (idToken != null)
                            {
                                ctx.ProtocolMessage.IdTokenHint = idToken;
                            }
                            else
                            {
                                var signInRefusalOptions = ctx.HttpContext.RequestServices.GetService<SignInRefusalOptions>();
                                if (signInRefusalOptions is { IsEnabled: true })
                                {
                                    ctx.ProtocolMessage.ClientId = ctx.Options.ClientId;
                                }
                            }
                        },

                        OnRemoteFailure = ctx => SignInRefusalRemoteFailureHandler.OnRemoteFailure(ctx, identityClientCallbacks),
                        OnAuthenticationFailed = ctx => SignInRefusalRemoteFailureHandler.OnAuthenticationFailed(ctx),

                        OnTicketReceived = async ctx =>
                        {
                            // The callback runs before the strip below, so it still sees every
                            // token in ctx.Properties.
                            if (identityClientCallbacks != null)
                                await identityClientCallbacks.TicketReceivedAdditionalHandler(ctx);

                            // Strip redundant tokens out of AuthenticationProperties so they
                            // cannot widen the auth cookie.  See SignInCookieContents.
                            SignInCookieContents.KeepOnlySavedTokens(ctx.Properties);
                        }
                    };
                });

            AddAuthorizationInfrastructure(services);

            return services;
        }

        /// <summary>
        /// Looks up the user's tenant code from the principal's claims, resolves it to a
        /// <see cref="Common.Tenancy.Tenant"/> via the tenant catalog, loads that tenant's
        /// data-store configuration and writes both into the session via
        /// <see cref="IUserSessionState"/>.
        ///
        /// <para>If no tenant code can be determined, the sign-in is failed with
        /// <see cref="TenantNotResolvedException"/> — every user must be bound to a tenant
        /// (even super-admins).</para>
        /// </summary>
        private static async Task SaveTenantCodeAndDataStoreNameInUserSession(Microsoft.AspNetCore.Authentication.OpenIdConnect.TokenValidatedContext context)
        {
            // GetRequiredService throws if any of these three is not registered, so web hosts must
            // register IErrorLogger, ITenantCatalog and IUserSessionState.
            var errorLogger = context.HttpContext.RequestServices.GetRequiredService<IErrorLogger>();
            var tenantCatalog = context.HttpContext.RequestServices.GetRequiredService<ITenantCatalog>();
            var userSessionState = context.HttpContext.RequestServices.GetRequiredService<IUserSessionState>();

            // Resolve the tenant code from the principal's claims.
            var tenantCode = context.Principal?.GetTenantName();

            // Null and empty tenant codes are treated alike.
            if (string.IsNullOrEmpty(tenantCode))
            {
                // Stash the id_token so the sign-out redirect can use it as id_token_hint.
                var idToken = context.TokenEndpointResponse?.IdToken ?? context.ProtocolMessage?.IdToken;
                if (!string.IsNullOrEmpty(idToken))
                    context.HttpContext.Items["TELTATRO.Identity.Client.SignInRefusal.IDToken"] = idToken;

                // Failing the context refuses the sign-in without touching the session. The
                // id_token stashed above under the same Items key read by
                // OnRedirectToIdentityProviderForSignOut lets the provider session be ended; both
                // key strings must stay identical.
                context.Fail(new TenantNotResolvedException(
                    "User requires a tenant code to be configured (even if super admin)"));
                return;
            }

            // This lookup uses CancellationToken.None and is not cancelled when the client
            // disconnects, unlike the data-store lookup below, which uses RequestAborted.
            var tenant = await tenantCatalog
                .GetTenantByCode(tenantCode, CancellationToken.None);

            // An unknown tenant throws rather than calling Fail. A count of -1 in the message
            // means AllTenants was null, not an empty catalog, which prints 0.
            if (tenant == null)
                throw new Exception($"Tenant '{tenantCode}' not found in tenant catalog.  Number tenants in catalog = {tenantCatalog.AllTenants?.Count ?? -1}");

            // The tenant is written to the session before the data store is looked up, so if the
            // data-store step throws, the session already holds this tenant.
            await userSessionState.SetActiveTenant(tenant);

            var dataStoreConfig = await tenantCatalog
                .GetDataStoreConfiguration(tenantCode, context.HttpContext.RequestAborted);

            // A null configuration or an empty Name counts as no data store.
            if (dataStoreConfig == null || string.IsNullOrEmpty(dataStoreConfig.Name))
                throw new Exception("Configuration error: no data store for tenant " + tenant.Code);

            await userSessionState.SetActiveDataStore(dataStoreConfig);

            errorLogger.AddToSystemLog($"User '{context.Principal?.Identity?.Name}' logged in to tenant '{tenant.Code}'.  DataStoreName: {dataStoreConfig.Name}",
                LogMetaData.None);
        }

        // ----------------------------------------------------------------
        // HttpClient helpers for external callers
        // Registers the named client with the bearer-token handler.
        // Example usage: .AddB3AuthenticatedHttpClient("B3ValidationClient", "https://localhost:7001")
        // ----------------------------------------------------------------
        public static IHttpClientBuilder AddB3AuthenticatedHttpClient(
            this IServiceCollection services,
            string clientName,
            string? baseAddress = null)
        {
            // AddHttpMessageHandler resolves the handler from DI when the client is built.
            // BearerTokenDelegatingHandler is registered only by AddB3ApiAuthentication and
            // AddB3WebAuthentication.
            var builder = services
                .AddHttpClient(clientName)
                .AddHttpMessageHandler<BearerTokenDelegatingHandler>();

            // baseAddress must be an absolute URI. A relative one throws UriFormatException when
            // the client is configured.
            if (baseAddress != null)
                builder.ConfigureHttpClient(c => c.BaseAddress = new Uri(baseAddress));

            return builder;
        }

        /// <summary>Registers a named HttpClient that forwards the current MVC user's token.</summary>
        public static IHttpClientBuilder AddB3UserAuthenticatedHttpClient(
            this IServiceCollection services,
            string clientName,
            string? baseAddress = null)
        {
            // UserBearerTokenDelegatingHandler is registered only by AddB3WebAuthentication.
            // Without it, building this client throws.
            var builder = services
                .AddHttpClient(clientName)
                .AddHttpMessageHandler<UserBearerTokenDelegatingHandler>();

            if (baseAddress != null)
                builder.ConfigureHttpClient(c => c.BaseAddress = new Uri(baseAddress));

            return builder;
        }

        // ----------------------------------------------------------------
        // Admin query/command service registration
        // ----------------------------------------------------------------

        /// <summary>
        /// Registers the Admin query services (user and role queries) for querying the
        /// identity provider's management API.  This is a lightweight subset of
        /// <see cref="AddB3IdentityAdmin"/> that omits mutation/write commands,
        /// suitable for read-only consumers.
        /// </summary>
        /// <remarks>
        /// <para>Registers:</para>
        /// <list type="bullet">
        ///   <item><see cref="AdminTokenProvider"/> (singleton) and
        ///         <see cref="AdminBearerTokenDelegatingHandler"/> (transient).</item>
        ///   <item>A named <c>"B3IdentityAdmin"</c> <c>HttpClient</c>.</item>
        ///   <item><see cref="IIdentityUserQueries"/>, <see cref="IIdentityUserSignInQueries"/>,
        ///         <see cref="IIdentityRoleQueries"/> and <see cref="IIdentityCompositeRoleQueries"/>
        ///         scoped implementations backed by Keycloak.</item>
        /// </list>
        /// </remarks>
        /// <param name="services">The service collection.</param>
        /// <param name="oidcConfiguration">
        /// Optional: registers the <see cref="OIDCConfiguration"/> as a singleton.
        /// Omit if already registered by <see cref="AddB3ApiAuthentication"/> or <see cref="AddB3WebAuthentication"/>.
        /// </param>
        /// <returns>The service collection for chaining.</returns>
        public static IServiceCollection AddB3IdentityQueries(
            this IServiceCollection services,
            OIDCConfiguration? oidcConfiguration = null)
        {
            // AddSingleton appends. If a configuration was already registered, the last
            // registration is the one GetRequiredService returns.
            if (oidcConfiguration != null)
                services.AddSingleton(oidcConfiguration);

            services.AddSingleton<AdminTokenProvider>();
            services.AddTransient<AdminBearerTokenDelegatingHandler>();
            services
                .AddHttpClient("B3IdentityAdmin")
                .AddHttpMessageHandler<AdminBearerTokenDelegatingHandler>();

            services.AddScoped<IIdentityUserQueries>(sp =>
            {
                // Each scoped service takes its own client from the factory, which pools the
                // underlying handlers.
                var httpClient = CreateAdminHttpClient(sp);
                var config = sp.GetRequiredService<OIDCConfiguration>();
                var logger = sp.GetRequiredService<IErrorLogger>();
                return new KeycloakUserQueries(httpClient, config, logger);
            });

            services.AddScoped<IIdentityUserSignInQueries>(sp =>
            {
                var httpClient = CreateAdminHttpClient(sp);
                var config = sp.GetRequiredService<OIDCConfiguration>();
                var logger = sp.GetRequiredService<IErrorLogger>();
                return new KeycloakUserSignInQueries(httpClient, config, logger);
            });

            services.AddScoped<IIdentityRoleQueries>(sp =>
            {
                var httpClient = CreateAdminHttpClient(sp);
                var config = sp.GetRequiredService<OIDCConfiguration>();
                var logger = sp.GetRequiredService<IErrorLogger>();
                // This is the same scoped instance that other services in this scope receive.
                var userQueries = sp.GetRequiredService<IIdentityUserQueries>();
                return new KeycloakRoleQueries(httpClient, config, logger, userQueries);
            });
            // Both interfaces resolve to the same scoped instance. The cast throws
            // InvalidCastException at resolution unless the object registered for
            // IIdentityRoleQueries also implements IIdentityCompositeRoleQueries.
            services.AddScoped<IIdentityCompositeRoleQueries>(sp => (IIdentityCompositeRoleQueries)sp.GetRequiredService<IIdentityRoleQueries>());

            return services;
        }

        // ----------------------------------------------------------------
        // Admin service registration
        // ----------------------------------------------------------------

        /// <summary>
        /// Registers both the Admin query and command services.
        /// </summary>
        public static IServiceCollection AddB3IdentityAdmin(
            this IServiceCollection services,
            OIDCConfiguration? oidcConfiguration = null)
        {
            // This already performs every query registration, so the command services below can
            // rely on IIdentityUserQueries.
            AddB3IdentityQueries(services, oidcConfiguration);

            services.AddScoped<IIdentityUserCommands>(sp =>
            {
                var httpClient = CreateAdminHttpClient(sp);
                var config = sp.GetRequiredService<OIDCConfiguration>();
                var logger = sp.GetRequiredService<IErrorLogger>();
                var userQueries = sp.GetRequiredService<IIdentityUserQueries>();
                return new KeycloakUserCommands(httpClient, config, logger, userQueries);
            });

            services.AddScoped<IIdentityTenantCommands>(sp =>
            {
                var httpClient = CreateAdminHttpClient(sp);
                var config = sp.GetRequiredService<OIDCConfiguration>();
                var logger = sp.GetRequiredService<IErrorLogger>();
                return new KeycloakOrganizationCommands(httpClient, config, logger);
            });

            services.AddScoped<IIdentityUserDirectoryQueries>(sp =>
            {
                var httpClient = CreateAdminHttpClient(sp);
                var config = sp.GetRequiredService<OIDCConfiguration>();
                var logger = sp.GetRequiredService<IErrorLogger>();
                return new KeycloakUserDirectoryQueries(httpClient, config, logger);
            });

            services.AddScoped<IIdentityAudienceUserCommands>(sp =>
            {
                var httpClient = CreateAdminHttpClient(sp);
                var config = sp.GetRequiredService<OIDCConfiguration>();
                var logger = sp.GetRequiredService<IErrorLogger>();
                return new KeycloakAudienceUserCommands(httpClient, config, logger);
            });

            return services;
        }


        /// <summary>Creates the named admin HttpClient from IHttpClientFactory.</summary>
        private static HttpClient CreateAdminHttpClient(IServiceProvider serviceProvider)
        {
            var factory = serviceProvider.GetRequiredService<IHttpClientFactory>();
            return factory.CreateClient("B3IdentityAdmin");
        }

        /// <summary>
        /// Registers a named HttpClient that acquires a fresh admin (client-credentials) token
        /// per request via <see cref="AdminBearerTokenDelegatingHandler"/>.
        /// </summary>
        public static IHttpClientBuilder AddB3AdminAuthenticatedHttpClient(
            this IServiceCollection services,
            string clientName,
            string? baseAddress = null)
        {
            // AdminBearerTokenDelegatingHandler is registered by AddB3IdentityQueries and
            // AddB3IdentityAdmin.
            var builder = services
                .AddHttpClient(clientName)
                .AddHttpMessageHandler<AdminBearerTokenDelegatingHandler>();

            if (baseAddress != null)
                builder.ConfigureHttpClient(c => c.BaseAddress = new Uri(baseAddress));

            return builder;
        }

        /// <summary>Returns true when the configured provider is Keycloak.</summary>
        private static bool IsKeycloak(OIDCConfiguration config) =>
            config.ProviderHint?.Equals("keycloak", StringComparison.OrdinalIgnoreCase) == true;


        /// <summary>
        /// Replaces the default authorization policy provider with a dynamic one that
        /// resolves scope-based policy names (e.g. "data:user_information") on the fly,
        /// and registers the <see cref="Authorization.HasScopeOrRoleHandler"/> for the
        /// <see cref="Authorization.HasScopeOrRoleAttribute"/> dual-check authorization.
        /// </summary>
        private static void AddAuthorizationInfrastructure(IServiceCollection services)
        {
            // AddAuthorization registers its default provider with TryAdd, so the provider added
            // here is the one that gets resolved.
            services.AddSingleton<Microsoft.AspNetCore.Authorization.IAuthorizationPolicyProvider,
                Authorization.ScopeOrRolePolicyProvider>();
            services.AddSingleton<Microsoft.AspNetCore.Authorization.IAuthorizationHandler,
                Authorization.HasScopeOrRoleHandler>();
            services.AddAuthorization();
        }



        /// <summary>
        /// Keycloak emits roles as nested JSON claims rather than standard JWT `roles`.
        /// This extracts the inner role strings from the `realm_access` claim value and
        /// adds them as `role`-type claims on the ClaimsPrincipal so that
        /// <see cref="ClaimsPrincipal.IsInRole"/> and role-based authorization work.
        /// </summary>
        private static void MapKeycloakRoleClaims(ClaimsPrincipal principal)
        {
            // A null principal or an identity that is not a ClaimsIdentity is left unchanged.
            if (!(principal?.Identity is ClaimsIdentity identity)) return;

            var realmAccessClaim = identity.FindFirst("realm_access");
            // Only the first realm_access claim is read.
            if (realmAccessClaim?.Value is not { } realmAccessValue) return;

            AddRolesFromRealmAccessJson(identity, realmAccessValue);
        }

        private static void MapKeycloakRoleClaims(Microsoft.AspNetCore.Authentication.OpenIdConnect.TokenValidatedContext ctx)
        {
            if (!(ctx.Principal?.Identity is ClaimsIdentity identity)) return;

            // Primary source: userinfo/ID token claim
            var realmAccessClaim = identity.FindFirst("realm_access");
            var realmAccessValue = realmAccessClaim?.Value;

            // Fallback: extract realm_access from the access token (JWT) when it is
            // missing from the userinfo/ID token claims.
            if (realmAccessValue == null && ctx.TokenEndpointResponse?.AccessToken is { } accessToken)
                realmAccessValue = ExtractRealmAccessFromAccessToken(accessToken);

            // When realm_access is in neither the identity nor the access token, no role claims
            // are added.
            if (realmAccessValue == null) return;

            AddRolesFromRealmAccessJson(identity, realmAccessValue);
        }

        /// <summary>Decodes the realm_access claim from a JWT access token's payload.</summary>
        private static string? ExtractRealmAccessFromAccessToken(string accessToken)
        {
            try
            {
                var segments = accessToken.Split('.');
                if (segments.Length < 2) return null;

                var payload = segments[1];
                payload = payload.Replace('-', '+').Replace('_', '/');
                // This converts base64url to base64 padding. A 22-char payload (22 % 4 = 2) gets
                // "==" to reach 24, and a 23-char one gets "=". A length with remainder 1 is
                // invalid, so FromBase64String throws and null is returned.
                switch (payload.Length % 4)
                {
                    case 2: payload += "=="; break;
                    case 3: payload += "=";  break;
                }

                var bytes = Convert.FromBase64String(payload);
                var json = System.Text.Encoding.UTF8.GetString(bytes);
                // This returns realm_access as compact JSON, or null when the payload has no such
                // property.
                return JObject.Parse(json)?["realm_access"]?.ToString(Newtonsoft.Json.Formatting.None);
            }
            catch
            {
                // Any decode or parse failure yields null, so sign-in continues with no roles from
                // the access token.
                return null;
            }
        }

        private static void AddRolesFromRealmAccessJson(ClaimsIdentity identity, string realmAccessJson)
        {
            try
            {
                var realm = JObject.Parse(realmAccessJson);
                // A missing or non-array "roles" adds no claims.
                if (!(realm["roles"] is JArray roles)) return;

                foreach (var role in roles)
                {
                    if (role?.Value<string>() is { } roleName)
                        identity.AddClaim(new Claim("role", roleName));
                }
            }
            catch
            {
                // Malformed JSON — ignore.  The user simply won't have role claims from this source.
            }
        }

        /// <summary>
        /// Unwrap a <c>b3:organization</c> claim (JSON array of Keycloak Organization objects)
        /// into one <c>b3:tenant</c> claim per entry — plus a <c>b3:tenant:id</c> claim
        /// when the organization carries an id.
        /// </summary>
        private static void MapOrganizationClaims(ClaimsPrincipal principal)
        {
            if (!(principal?.Identity is ClaimsIdentity identity)) return;

            var memberships = PrincipalTenantExtensions.ParseRawOrganizationClaims(identity);
            foreach (var m in memberships)
            {
                // The raw b3:organization claim is kept. Two memberships give two b3:tenant claims
                // and up to two b3:tenant:id claims.
                identity.AddClaim(new Claim("b3:tenant", m.Name));
                if (m.ID != null)
                    identity.AddClaim(new Claim("b3:tenant:id", m.ID));
            }
        }

        /// <summary>
        /// Logs all claims received from the OIDC provider at login time.
        /// This is a diagnostic helper — verify that Keycloak's <c>"roles"</c> client scope
        /// is included in the JWT and that <c>roleClaimType</c> ("role") matches the claim name.
        /// </summary>
        private static void LogUserClaims(Microsoft.AspNetCore.Authentication.OpenIdConnect.TokenValidatedContext ctx)
        {
            // GetService is used, so a host without IErrorLogger simply skips this log. The tenant
            // step, by contrast, requires the logger.
            if (ctx.HttpContext.RequestServices.GetService(typeof(IErrorLogger)) is not IErrorLogger logger)
                return;

            var identity = ctx.Principal?.Identity as ClaimsIdentity;
            var userName = identity?.Name ?? "(unknown)";
            var authType = identity?.AuthenticationType ?? "(none)";
            var nameClaimType = identity?.NameClaimType ?? "(default)";
            var roleClaimType = identity?.RoleClaimType ?? "(default)";

            var allClaims = ctx.Principal?.Claims.ToList() ?? [];

            var sb = new StringBuilder();
            sb.AppendLine($"===== OIDC TOKEN CLAIMS for '{userName}' =====");
            sb.AppendLine($"  AuthenticationType: {authType}");
            sb.AppendLine($"  NameClaimType:      {nameClaimType}");
            sb.AppendLine($"  RoleClaimType:      {roleClaimType}");
            // This checks the "Admin" role through the identity's RoleClaimType.
            sb.AppendLine($"  IsInRole(Admin):    {ctx.Principal?.IsInRole("Admin")}");
            sb.AppendLine($"  Total claims:       {allClaims.Count}");
            sb.AppendLine("  ---- Claims ----");
            foreach (var claim in allClaims)
            {
                // Truncate huge values (e.g. nested access tokens) for readability
                var value = claim.Value.Length > 200
                    ? claim.Value[..200] + "...(truncated)"
                    : claim.Value;
                // A 250-char value is logged as its first 200 chars plus the marker. A value of
                // exactly 200 chars is logged whole.
                sb.AppendLine($"  [{claim.Type}] = {value}");
            }
            sb.AppendLine("===== END CLAIMS =====");

            logger.AddToSystemLog(sb.ToString(), LogMetaData.None);
        }
    }
}
