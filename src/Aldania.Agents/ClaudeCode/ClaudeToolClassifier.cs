using System.Text.Json;
using Aldania.Agents.Approvals;

namespace Aldania.Agents.ClaudeCode;

/// <summary>
/// What a Claude Code tool <i>is</i>, for the framework's approval rules — from the tool's
/// <em>name</em>.
///
/// A call is only <see cref="AgentToolKind.Host"/> when the tool is served by the host's
/// own MCP server.
/// </summary>
internal static class ClaudeToolClassifier
{
    private const string ShellTool = "Bash";
    private const string McpPrefix = "mcp__";
    private const string McpSeparator = "__";

    private static readonly HashSet<string> WriteTools = new(StringComparer.Ordinal)
    {
        "Edit", "Write", "MultiEdit", "NotebookEdit"
    };

    private static readonly HashSet<string> ReadTools = new(StringComparer.Ordinal)
    {
        "Read", "Grep", "Glob", "LS", "NotebookRead"
    };

    public static AgentToolRequest Describe(string toolName, JsonElement input, string? hostServer)
    {
        // Only the shell kind carries the command, and that only when input is an object with a
        // string "command".
        if (toolName == ShellTool)
        {
            return new AgentToolRequest(toolName, input, AgentToolKind.Shell, CommandOf(input));
        }

        if (WriteTools.Contains(toolName))
        {
            return new AgentToolRequest(toolName, input, AgentToolKind.Write);
        }

        if (ReadTools.Contains(toolName))
        {
            return new AgentToolRequest(toolName, input, AgentToolKind.Read);
        }

        // Names that are neither built-in nor well-formed mcp__server__tool are Other, with no
        // server or tool.
        if (!TrySplitMcp(toolName, out var server, out var tool))
        {
            return new AgentToolRequest(toolName, input, AgentToolKind.Other);
        }

        // Ordinal string equality; a null hostServer never matches, so without a host server every
        // MCP call is Other.
        return server == hostServer
            ? new AgentToolRequest(toolName, input, AgentToolKind.Host, null, tool, server, tool)
            : new AgentToolRequest(toolName, input, AgentToolKind.Other, null, null, server, tool);
    }

    private static string? CommandOf(JsonElement input)
    {
        if (input.ValueKind != JsonValueKind.Object ||
            !input.TryGetProperty("command", out var command) ||
            command.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return command.GetString();
    }

    /// <summary>
    /// <c>mcp__&lt;server&gt;__&lt;tool&gt;</c>. Splits at the <i>first</i> separator after
    /// the prefix — MCP tool names legitimately contain single underscores
    /// (<c>mcp__conduit__run_status</c> is server <c>conduit</c>, tool <c>run_status</c>).
    /// </summary>
    private static bool TrySplitMcp(string toolName, out string server, out string tool)
    {
        server = tool = "";

        if (!toolName.StartsWith(McpPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        // An empty server or empty tool name is not a valid split.
        var end = toolName.IndexOf(McpSeparator, McpPrefix.Length, StringComparison.Ordinal);
        // Rejects an empty server (separator right after the prefix) and an empty tool (separator
        // at the end), e.g. "mcp____x" and "mcp__s__".
        if (end <= McpPrefix.Length || end + McpSeparator.Length >= toolName.Length)
        {
            return false;
        }

        server = toolName[McpPrefix.Length..end];
        tool = toolName[(end + McpSeparator.Length)..];
        return true;
    }
}
