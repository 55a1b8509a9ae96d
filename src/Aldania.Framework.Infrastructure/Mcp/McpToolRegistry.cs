using System.Collections.Concurrent;
using System.Text.Json;

namespace Aldania.Framework.Infrastructure.Mcp;

/// <param name="InputSchema">A JSON-schema object, or null for a tool without input.</param>
/// <param name="ToolType">The <see cref="IMcpTool{TInput}"/> class the invoker resolves.</param>
public sealed record McpToolDescriptor(string Name, string Description, JsonElement? InputSchema, Type ToolType);

/// <summary>
/// The tools the host offers, keyed by name (ordinal); registering a name again replaces it.
/// Every registered tool is enabled.
/// </summary>
public sealed class McpToolRegistry
{
    private readonly ConcurrentDictionary<string, McpToolDescriptor> _tools = new(StringComparer.Ordinal);

    public void RegisterTool(McpToolDescriptor descriptor)
    {
        _tools[descriptor.Name] = descriptor;
    }

    public IEnumerable<McpToolDescriptor> GetEnabledTools() => _tools.Values.OrderBy(tool => tool.Name, StringComparer.Ordinal).ToList();

    public bool HasTool(string name) => _tools.ContainsKey(name);

    public bool IsToolEnabled(string name) => _tools.ContainsKey(name);

    internal McpToolDescriptor? Find(string name) => _tools.GetValueOrDefault(name);
}

/// <summary>
/// The state of the host's HTTP MCP server.
/// </summary>
/// <param name="HttpEndpoint">The absolute URL of the server, when it serves HTTP.</param>
public sealed record McpServerState(bool IsRunning, string? HttpEndpoint);
