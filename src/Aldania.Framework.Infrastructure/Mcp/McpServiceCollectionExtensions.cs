using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Aldania.Framework.Infrastructure.Mcp;

public static class McpServiceCollectionExtensions
{
    /// <summary>
    /// Registers a tool class for the invoker, and the registry, loader and invoker themselves once.
    /// </summary>
    public static IServiceCollection AddMcpTool<T>(this IServiceCollection services) where T : class
    {
        services.AddTransient<T>();
        services.TryAddSingleton<McpToolRegistry>();
        services.TryAddSingleton<McpToolLoader>();
        services.TryAddSingleton<McpToolInvoker>();
        return services;
    }
}
