using Microsoft.Extensions.DependencyInjection;

using Aldania.Framework.Infrastructure.Mcp;

namespace Aldania.Agents.Memory;

/// <summary>
/// Registration for the save and forget tools an agent server
/// exposes alongside the instructions. The registrations are
/// declared on <see cref="IServiceCollection"/> and folded into the
/// tool registry by <see cref="UseAgentMemoryTools"/> once the
/// services are built.
/// </summary>
public static class AgentMemoryTools
{
    /// <summary>
    /// The tool that saves a note.
    /// </summary>
    public const string Remember = "remember";

    /// <summary>
    /// The tool that deletes one.
    /// </summary>
    public const string Forget = "forget";

    internal const string UserScope = "user";
    internal const string RepositoryScope = "repository";

    /// <summary>
    /// Declares the save and forget tools in an agent server's
    /// service provider. Call before building it.
    /// </summary>
    public static IServiceCollection AddAgentMemoryTools(
        this IServiceCollection services)
    {
        services.AddMcpTool<RememberMemoryTool>();
        services.AddMcpTool<ForgetMemoryTool>();
        return services;
    }

    /// <summary>
    /// Exposes the save and forget tools over MCP. Call once, after
    /// the services are built.
    /// </summary>
    public static IServiceProvider UseAgentMemoryTools(
        this IServiceProvider services)
    {
        var registry = services.GetRequiredService<McpToolRegistry>();
        var loaded = services.GetRequiredService<McpToolLoader>()
            .DiscoverTools(typeof(RememberMemoryTool).Assembly);
        // The loader scans the whole assembly, so only these two tool types are registered here.
        // Calling this twice would register them twice.
        foreach (var descriptor in loaded.Where(static descriptor =>
            descriptor.ToolType == typeof(RememberMemoryTool) ||
            descriptor.ToolType == typeof(ForgetMemoryTool)))
        {
            registry.RegisterTool(descriptor);
        }
        return services;
    }

    /// <summary>
    /// Returns either a store or a refusal message, never both. Scope is matched without regard to
    /// case, and a null scope is refused.
    /// </summary>
    internal static (IAgentMemoryStore? Store, string? Refusal) Resolve(
        IAgentMemoryStores stores,
        string? scope,
        string? directory)
    {
        if (string.Equals(scope, UserScope, StringComparison.OrdinalIgnoreCase))
        {
            return (stores.User, null);
        }
        if (!string.Equals(scope, RepositoryScope,
            StringComparison.OrdinalIgnoreCase))
        {
            return (null, "scope must be \"user\" or \"repository\".");
        }
        if (string.IsNullOrWhiteSpace(directory))
        {
            return (null,
                "directory is required for the repository scope: pass the "
                + "working directory named in the shared memory section.");
        }
        // A relative path would resolve against this process's current directory instead of the
        // agent's, so only absolute paths to folders that exist are accepted.
        if (!Path.IsPathFullyQualified(directory) || !Directory.Exists(directory))
        {
            return (null, "directory must be the absolute path of a folder "
                + "that exists.");
        }
        return (stores.ForDirectory(directory), null);
    }
}
