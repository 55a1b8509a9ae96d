using Aldania.Agents.Protocols.Mcp;

namespace Aldania.Agents.Protocols.Codex;

/// <summary>
/// The settings a session is started with.
/// </summary>
/// <param name="CliPath">
/// The path of the Codex CLI to run, or <c>null</c> to find it on the <c>PATH</c>.
/// </param>
/// <param name="WorkingDirectory">The directory the session is started in.</param>
/// <param name="McpServers">MCP servers made available to the session alongside the ones the Codex CLI is configured with.</param>
/// <param name="ClientVersion">The version reported in the initialize handshake.</param>
/// <param name="Environment">
/// Environment variables given to the Codex CLI.
/// </param>
/// <param name="StrictMcpConfig">Whether the MCP servers the Codex CLI is configured with, other than <paramref name="McpServers"/>, are turned off.</param>
/// <param name="StrictMcpConfigRequired">Whether starting fails when those servers cannot be listed.</param>
public sealed partial record CodexAppServerOptions(
    string? CliPath = null,
    string? WorkingDirectory = null,
    IReadOnlyList<McpServerDefinition>? McpServers = null,
    string ClientVersion = "0.0.0",
    IReadOnlyDictionary<string, string>? Environment = null,
    bool StrictMcpConfig = false,
    bool StrictMcpConfigRequired = true);
