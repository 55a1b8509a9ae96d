namespace Aldania.Agents.Protocols.Mcp;

/// <summary>An MCP server a CLI session may call.</summary>
public abstract record McpServerDefinition(string Name);

/// <summary>An MCP server reached over HTTP.</summary>
public sealed record HttpMcpServerDefinition(string Name, Uri Endpoint) : McpServerDefinition(Name);

/// <summary>An MCP server the CLI starts itself and talks to over stdio.</summary>
public sealed record StdioMcpServerDefinition(
    string Name,
    string Command,
    IReadOnlyList<string>? Arguments = null,
    IReadOnlyDictionary<string, string>? Environment = null) : McpServerDefinition(Name);
