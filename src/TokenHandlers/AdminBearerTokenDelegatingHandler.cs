using TELTATRO.Identity.Client.Token;

namespace TELTATRO.Identity.Client.TokenHandlers;

/// <summary>Sends each request with the admin client's token, asked of the provider on every request.</summary>
public class AdminBearerTokenDelegatingHandler(AdminTokenProvider tokenProvider) : BearerTokenDelegatingHandler(tokenProvider);
