/*
 * Blazor counterpart of the audience gate for routed pages that render without a fresh HTTP
 * request. On every parameter change it re-checks the user against AudienceRule and renders
 * nothing until the check completes. On refusal it forces a full page load so the server-side
 * middleware handles the request.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;

namespace TELTATRO.Identity.Client.SignInRefusal;

public class AudienceRouteGate : ComponentBase
{
    private bool _isChecked;

    private bool _isRefused;

    [Inject] private IServiceProvider Services { get; set; } = null!;

    [Inject] private NavigationManager Navigation { get; set; } = null!;

    [Parameter] public RouteData RouteData { get; set; } = null!;

    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override async Task OnParametersSetAsync()
    {
        // Both flags are reset first so the previous content stays hidden while the asynchronous
        // check is pending, because BuildRenderTree renders only when checked and not refused.
        _isChecked = false;
        _isRefused = false;

        _isRefused = await IsRefused();
        _isChecked = true;

        if (_isRefused)
        {
            // forceLoad reloads the same address over HTTP, where AudienceGateMiddleware sees the
            // browser's text/html GET and redirects to the refusal page.
            Navigation.NavigateTo(Navigation.Uri, forceLoad: true);
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_isChecked && !_isRefused)
        {
            builder.AddContent(0, ChildContent);
        }
    }

    private async Task<bool> IsRefused()
    {
        var options = Services.GetService<SignInRefusalOptions>();

        if (options is null || !options.IsEnabled)
        {
            return false;
        }

        if (RouteData.PageType.GetCustomAttributes(inherit: true).OfType<AllowAnonymousAttribute>().Any())
        {
            return false;
        }

        var authenticationStateProvider = Services.GetRequiredService<AuthenticationStateProvider>();
        var state = await authenticationStateProvider.GetAuthenticationStateAsync();
        var user = state.User;

        return (user.Identity?.IsAuthenticated ?? false) && !AudienceRule.Admits(user, options);
    }
}
