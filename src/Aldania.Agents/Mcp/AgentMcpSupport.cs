using Aldania.Agents.Models;

namespace Aldania.Agents.Mcp;

/// <summary>
/// What an agent can do with MCP servers — per provider, because the engines differ.
/// </summary>
/// <param name="Servers">The agent may take servers per conversation.</param>
/// <param name="Strict">The servers are given exactly the per-conversation list.</param>
/// <param name="Approvals">
/// The engine consults the client when a tool call needs approval.
/// </param>
public sealed record AgentMcpSupport(bool Servers, bool Strict, bool Approvals)
{
    /// <summary>
    /// Only ClaudeCode and Codex take servers per conversation; every other provider, including
    /// values added later, gets no MCP support at all.
    /// </summary>
    public static AgentMcpSupport Of(AgentModelProvider provider) => provider switch
    {
        AgentModelProvider.ClaudeCode => new AgentMcpSupport(Servers: true, Strict: true, Approvals: true),

        AgentModelProvider.Codex => new AgentMcpSupport(Servers: true, Strict: true, Approvals: false),

        _ => new AgentMcpSupport(Servers: false, Strict: false, Approvals: false),
    };
}
