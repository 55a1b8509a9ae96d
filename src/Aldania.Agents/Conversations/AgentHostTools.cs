using Aldania.Framework.Infrastructure.Mcp;

namespace Aldania.Agents.Conversations;

/// <summary>
/// The app's own per-session HTTP MCP endpoint, handed to a conversation so
/// the agent can call app tools.
/// </summary>
public sealed record AgentHostTools(
    string ServerName,
    Uri Endpoint,
    McpToolRegistry Registry,
    McpToolInvoker Invoker);
