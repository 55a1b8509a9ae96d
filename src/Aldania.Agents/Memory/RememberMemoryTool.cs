/*
 * An MCP tool that saves a named note to a memory store chosen by the input's scope and directory.
 * ExecuteAsync resolves the store and passes the name, description and content, turning nulls into
 * empty strings. It then maps the save outcome to a text or error result. IO and access failures
 * are logged and reported as a generic error.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using Aldania.Framework.Infrastructure.Mcp;

namespace Aldania.Agents.Memory;

/// <summary>
/// Saves a note to the shared memory that later agents read, whatever the model and whatever the app.
/// </summary>
[McpTool(
    Name = AgentMemoryTools.Remember,
    Description = "Saves a note to the shared memory that later agents read, in any Aldania app and on any model. Save only what the person told you or corrected.")]
public sealed class RememberMemoryTool : IMcpTool<RememberMemoryInput>
{
    private readonly IAgentMemoryStores _stores;
    private readonly ILogger<RememberMemoryTool> _logger;

    public RememberMemoryTool(IAgentMemoryStores stores, ILogger<RememberMemoryTool> logger)
    {
        _stores = stores;
        _logger = logger;
    }

    public async Task<McpToolResult> ExecuteAsync(RememberMemoryInput input, CancellationToken cancellationToken = default)
    {
        AgentMemorySaveResult result;
        try
        {
            var (store, unavailable) = AgentMemoryTools.Resolve(_stores, input.Scope, input.Directory);
            if (store is null)
            {
                // Resolve returns either a store or a message, and the message is taken to be
                // non-null whenever the store is null.
                return McpToolResult.Error(unavailable!);
            }

            result = await store.SaveAsync(input.Name ?? string.Empty, input.Description ?? string.Empty, input.Content ?? string.Empty, cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Other exception types are not caught here and propagate to the caller.
            _logger.LogWarning(ex, "The memory {Name} could not be saved", input.Name);
            return McpToolResult.Error("The memory could not be saved.");
        }

        // Any outcome other than Saved or Replaced is reported as a refusal, with a fallback
        // message when no reason is given.
        return result.Outcome switch
        {
            AgentMemorySaveOutcome.Saved => McpToolResult.Text($"Saved {input.Name}."),
            AgentMemorySaveOutcome.Replaced => McpToolResult.Text($"Replaced {input.Name}."),
            _ => McpToolResult.Error(result.Reason ?? "The memory was refused."),
        };
    }
}
