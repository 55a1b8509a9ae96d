/*
 * Registers the Claude Code protocol services as singletons, so one instance of each is shared for
 * the container's lifetime.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Aldania.Agents.Protocols.ClaudeCode;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddClaudeCodeProtocol(this IServiceCollection services)
    {
        // TryAdd keeps any earlier registration, so a host can substitute its own implementation
        // first.
        services.TryAddSingleton<ClaudeCliLocator>();
        services.TryAddSingleton<IClaudeCliProcessFactory, ClaudeCliProcessFactory>();
        services.TryAddSingleton<IClaudeCliRunner, ClaudeCliRunner>();
        services.TryAddSingleton<IClaudeCliStatusProvider, ClaudeCliStatusProvider>();
        services.TryAddSingleton<ClaudeTranscriptReader>();
        return services;
    }
}
