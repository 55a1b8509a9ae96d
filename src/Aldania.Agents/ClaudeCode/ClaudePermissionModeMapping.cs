using Aldania.Agents.Conversations;
using Aldania.Agents.Protocols.ClaudeCode;

namespace Aldania.Agents.ClaudeCode;

/// <summary>
/// The one place <see cref="AgentPermissionMode"/> is translated into Claude Code's own
/// spelling.
/// </summary>
internal static class ClaudePermissionModeMapping
{
    /// <summary>
    /// Any unlisted mode, including future ones, maps to Default rather than throwing.
    /// </summary>
    internal static ClaudePermissionMode ToClaude(this AgentPermissionMode mode) => mode switch
    {
        AgentPermissionMode.AcceptEdits => ClaudePermissionMode.AcceptEdits,
        AgentPermissionMode.Plan => ClaudePermissionMode.Plan,
        AgentPermissionMode.Auto => ClaudePermissionMode.Auto,
        _ => ClaudePermissionMode.Default
    };
}
