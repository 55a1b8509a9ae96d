/*
 * Contract for starting a conversation from Claude Code options, returned as the shared
 * conversation interface.
 */
using Aldania.Agents.Conversations;

namespace Aldania.Agents.ClaudeCode;

public interface IClaudeCodeConversationFactory
{
    Task<IAgentConversation> StartAsync(
        ClaudeCodeConversationOptions options,
        CancellationToken ct = default);
}
