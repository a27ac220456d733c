/*
 * Renders AudienceRouteGate through HtmlRenderer with AddB3SignInRefusal enabled for the
 * portal-user role. The user is a fixed signed-in principal holding a single role claim, and a
 * NavigationManager records navigations instead of performing them. The theory expects the child
 * content when the user holds the audience role or the page type carries AllowAnonymous. Otherwise
 * nothing is rendered and one force-load navigation to the current URL is recorded.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TELTATRO.Identity.Client.SignInRefusal;
using TELTATRO.Identity.Client.StartupExtensions;

namespace TELTATRO.Identity.Client.Tests;

/// <summary>AudienceRouteGate rendered as a Blazor app renders it, behind AddB3SignInRefusal.</summary>
public class RouteGateTests
{
    private class ProtectedPage : ComponentBase;

    [AllowAnonymous]
    private class PublicPage : ComponentBase;

    [Theory]
    [InlineData("portal-user", typeof(ProtectedPage), true)]
    [InlineData("other", typeof(ProtectedPage), false)]
    [InlineData("other", typeof(PublicPage), true)]
    public async Task AudienceRouteGate_RendersAdmittedUsersAndAnonymousPages_AndReloadsRefusedOnes(string role, Type pageType, bool admitted)
    {
        var navigation = new RecordingNavigation();
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddB3SignInRefusal(new SignInRefusalOptions { IsEnabled = true, AudienceRole = "portal-user" });
        services.AddSingleton<NavigationManager>(navigation);
        services.AddSingleton<AuthenticationStateProvider>(new SignedIn(role));
        await using var provider = services.BuildServiceProvider();
        await using var renderer = new HtmlRenderer(provider, provider.GetRequiredService<ILoggerFactory>());

        // Components must be rendered on the renderer's dispatcher, so the render and the HTML
        // read both run inside InvokeAsync.
        var html = await renderer.Dispatcher.InvokeAsync(async () =>
            (await renderer.RenderComponentAsync<AudienceRouteGate>(ParameterView.FromDictionary(new Dictionary<string, object?>
            {
                [nameof(AudienceRouteGate.RouteData)] = new RouteData(pageType, new Dictionary<string, object?>()),
                [nameof(AudienceRouteGate.ChildContent)] = (RenderFragment)(builder => builder.AddContent(0, "the page"))
            }))).ToHtmlString());

        Assert.Equal(admitted ? "the page" : "", html);
        // The refused case expects exactly one navigation: the current page URL with ForceLoad
        // set, which makes the app reload it.
        Assert.Equal(admitted ? [] : [("http://app/page", true)], navigation.Navigations);
    }

    private sealed class SignedIn(string role) : AuthenticationStateProvider
    {
        public override Task<AuthenticationState> GetAuthenticationStateAsync() =>
            Task.FromResult(new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity([new Claim("role", role)], "test", "name", "role"))));
    }

    private sealed class RecordingNavigation : NavigationManager
    {
        public List<(string, bool)> Navigations { get; } = [];

        /// <summary>
        /// A NavigationManager must be initialized with a base URI and a current URI before use,
        /// and the current one is what a refused user is sent back to.
        /// </summary>
        public RecordingNavigation() => Initialize("http://app/", "http://app/page");

        /// <summary>
        /// Only records the target and its ForceLoad flag instead of navigating.
        /// </summary>
        protected override void NavigateToCore(string uri, NavigationOptions options) => Navigations.Add((uri, options.ForceLoad));
    }
}
