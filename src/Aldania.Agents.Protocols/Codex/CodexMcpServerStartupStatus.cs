namespace Aldania.Agents.Protocols.Codex;

/// <summary>Per-server MCP startup status pulse.</summary>
public sealed record CodexMcpServerStartupStatus(
    string Name,
    string Status,
    string? Error) : CodexNotification("mcpServer/startupStatus/updated");
