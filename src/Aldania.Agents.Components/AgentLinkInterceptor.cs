/*
 * Component that hooks in-app navigation for as long as it is alive. A target inside the app's
 * base URI whose base-relative path AgentLinks.TryGetUrl recognises is cancelled, and the resolved
 * URL goes to ILinkOpenService instead. Everything else navigates normally.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.Logging;
using Aldania.Agents.Components.Transcript;
using Aldania.Framework.Infrastructure;

namespace Aldania.Agents.Components;

public class AgentLinkInterceptor : ComponentBase, IDisposable
{
    [Inject] private ILogger<AgentLinkInterceptor> Logger { get; set; } = null!;
    [Inject] private ILinkOpenService LinkService { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;

    private IDisposable? _registration;

    protected override void OnInitialized()
    {
        // The returned handle is kept so Dispose can unregister the handler.
        _registration = Navigation.RegisterLocationChangingHandler(OnLocationChangingAsync);
    }

    private async ValueTask OnLocationChangingAsync(LocationChangingContext context)
    {
        var target = context.TargetLocation;
        // Ordinal prefix check. Targets outside the base URI pass through untouched.
        if (!target.StartsWith(Navigation.BaseUri, StringComparison.Ordinal))
        {
            return;
        }
        if (!AgentLinks.TryGetUrl(Navigation.ToBaseRelativePath(target), out var url))
        {
            return;
        }

        // Cancelled before opening, so the router stays put even if opening fails.
        context.PreventNavigation();
        try
        {
            await LinkService.OpenLinkAsync(url);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to open agent link {Url}", url);
        }
    }

    public void Dispose()
    {
        // The null check covers disposal before OnInitialized ran.
        _registration?.Dispose();
    }
}
