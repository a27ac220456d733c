using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;

namespace TELTATRO.Identity.Client.IdentityCallbacks
{
    /// <summary>
    /// Every hook is a no-op by default, so a consumer overrides only the ones it needs.
    /// </summary>
    public class IdentityClientCallbacks
    {
		
		public virtual Task TokenValidatedAdditionalHandler(TokenValidatedContext ctx) => Task.CompletedTask;
		
        public virtual Task TicketReceivedAdditionalHandler(TicketReceivedContext ctx) => Task.CompletedTask;
		
        /// <summary>
        /// The consuming application's place to handle a failure of sign-in. It runs first, with the
        /// context unchanged, and the branded refusal page is the funnel's default for a failure the
        /// handler leaves alone.
        /// </summary>
        public virtual Task RemoteFailureAdditionalHandler(RemoteFailureContext ctx) => Task.CompletedTask;
    }
}
