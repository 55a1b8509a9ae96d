using Microsoft.Extensions.Logging;

using Aldania.Framework.Infrastructure.Mcp;

namespace Aldania.Agents.Memory;

/// <summary>
/// Input shape for the forget tool. A single tool serving both scopes:
/// the instructions tell the agent which <c>directory</c> to pass back
/// for the repository scope, so even that needs nothing configured.
/// </summary>
public sealed class ForgetMemoryInput
{
    [McpToolInput(Required = true, Description =
        "\"user\" or \"repository\", as the memory was saved.")]
    public string Scope { get; set; } = string.Empty;

    [McpToolInput(Required = true, Description =
        "The name of the memory to delete.")]
    public string Name { get; set; } = string.Empty;

    [McpToolInput(Description =
        "The working directory named in the shared memory section. Required "
        + "for the repository scope.")]
    public string? Directory { get; set; }
}

/// <summary>
/// Deletes a memory. Forgetting is the second half of remembering:
/// a memory that has gone stale is worse than none, so an agent that
/// notices one is wrong is told how to remove it.
/// </summary>
[McpTool(Name = AgentMemoryTools.Forget, Description =
    "Deletes a note from the shared memory that is wrong or no longer true.")]
public sealed class ForgetMemoryTool(
    IAgentMemoryStores stores,
    ILogger<ForgetMemoryTool> logger) : IMcpTool<ForgetMemoryInput>
{
    public async Task<McpToolResult> ExecuteAsync(
        ForgetMemoryInput input,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var (store, refusal) = AgentMemoryTools.Resolve(
                stores, input.Scope, input.Directory);
            if (store is null)
            {
                return McpToolResult.Error(refusal!);
            }

            // A null name becomes empty and fails the name rule, which reads as "no memory named".
            return await store.DeleteAsync(input.Name ?? string.Empty, cancellationToken)
                ? McpToolResult.Text($"Forgot {input.Name}.")
                : McpToolResult.Error($"There is no memory named {input.Name}.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "The memory {Name} could not be forgotten", input.Name);
            return McpToolResult.Error("The memory could not be forgotten.");
        }
    }
}
