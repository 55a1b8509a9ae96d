/*
 * Registers the Codex locator, app server factory and status provider as singletons in a
 * dependency injection container.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Aldania.Agents.Protocols.Codex;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers Codex protocol services.
    /// </summary>
    public static IServiceCollection AddCodexProtocol(this IServiceCollection services)
    {
        // TryAdd keeps any registration that is already present, so a service added earlier or a
        // second call to this method leaves the first registration in place.
        services.TryAddSingleton<CodexCliLocator>();
        services.TryAddSingleton<ICodexAppServerFactory, CodexAppServerFactory>();
        services.TryAddSingleton<ICodexStatusProvider, CodexStatusProvider>();
        return services;
    }
}
