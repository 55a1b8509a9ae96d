using Aldania.Agents.Approvals;
using Aldania.Agents.Conversations;
using System.Buffers;
using System.Collections.Concurrent;
using System.Text.Json;

namespace Aldania.Agents.ClaudeCode;

public interface IClaudeCodeConversationFactory
{
    /// <summary>
    /// Starts a conversation from the given options.
    /// </summary>
    Task<IAgentConversation> StartAsync(
        ClaudeCodeConversationOptions options,
        CancellationToken ct = default);
}
