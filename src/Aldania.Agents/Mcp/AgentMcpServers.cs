/*
 * Checks a list of agent MCP servers and turns it into protocol definitions. Validate rejects bad
 * or empty names and duplicates. It also rejects any name equal to a reserved host name, and stdio
 * servers whose environment sets the process tag variable. ValidateHosted reuses Validate but
 * requires the host name to appear in the list instead of reserving it. ToDefinitions maps each
 * HTTP or stdio record to its matching definition, keeping the input order. A null list is treated
 * as empty throughout.
 */
using System.Text.RegularExpressions;
using Aldania.Agents.Conversations;
using Aldania.Agents.Protocols.Mcp;

namespace Aldania.Agents.Mcp;

/// <summary>
/// One external MCP server an agent connects to.
/// </summary>
public abstract record AgentMcpServer(string Name);

/// <summary>
/// An HTTP MCP server.
/// </summary>
public sealed record AgentHttpMcpServer(string Name, Uri Endpoint) : AgentMcpServer(Name);

/// <summary>
/// A process MCP server, spoken to over its standard input and output.
/// </summary>
public sealed record AgentStdioMcpServer(
    string Name,
    string Command,
    IReadOnlyList<string>? Arguments = null,
    IReadOnlyDictionary<string, string>? Environment = null) : AgentMcpServer(Name);

internal static partial class AgentMcpServers
{
    public static void Validate(IReadOnlyList<AgentMcpServer> servers, string? hostServerName)
    {
        // Ordinal comparison means 'web' and 'Web' count as different names, so both would pass.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (hostServerName is not null)
        {
            // The host server's name may not be taken by another server.
            seen.Add(hostServerName);
        }

        foreach (var server in servers ?? Array.Empty<AgentMcpServer>())
        {
            var name = server.Name;
            // A null or empty name is caught first, so the regex never sees null. Example:
            // 'git-tools' passes, 'my tool' fails the pattern for its space, and 'a__b' fails for
            // the double underscore.
            if (string.IsNullOrEmpty(name) || !ValidName().IsMatch(name) || name.Contains("__", StringComparison.Ordinal))
            {
                throw new ArgumentException($"The MCP server name '{name}' must hold only letters, digits, '-' and '_', and never two underscores in a row.", nameof(servers));
            }

            // Add returns false when the name is already in the set, which covers both a repeat
            // within the list and a clash with the reserved host name.
            if (!seen.Add(name))
            {
                throw new ArgumentException($"The MCP server name '{name}' is used more than once, or is the host server's name.", nameof(servers));
            }

            // The package sets this variable on every process it starts.
            if (server is AgentStdioMcpServer { Environment: { } env } && env.Keys.Any(key => string.Equals(key, AgentProcessTag.VariableName, StringComparison.OrdinalIgnoreCase)))
            {
                // Reached when any environment key matches the variable name ignoring case, unlike
                // server names, which compare ordinally. HTTP servers and stdio servers without an
                // environment skip this check.
                throw new ArgumentException($"The MCP server '{name}' sets {AgentProcessTag.VariableName}, which the package sets on every process it starts.", nameof(servers));
            }
        }
    }

    /// <summary>
    /// Validates servers where the host server must itself be in the list.
    /// </summary>
    public static void ValidateHosted(IReadOnlyList<AgentMcpServer> servers, string? hostServerName)
    {
        // Null is passed so the host name is not reserved, since here the host server is expected
        // to be one of the entries.
        Validate(servers, null);
        // A null host name skips the membership requirement. The comparison is ordinal, matching
        // the set used in Validate.
        if (hostServerName is not null && !(servers ?? Array.Empty<AgentMcpServer>()).Any(server => server.Name == hostServerName))
        {
            throw new ArgumentException($"The host MCP server '{hostServerName}' is not in the server list.", nameof(servers));
        }
    }

    /// <summary>
    /// A record type other than the two known kinds throws, and any definitions built before it are
    /// discarded.
    /// </summary>
    public static IReadOnlyList<McpServerDefinition> ToDefinitions(IReadOnlyList<AgentMcpServer> servers)
    {
        var definitions = new List<McpServerDefinition>();
        foreach (var server in servers ?? Array.Empty<AgentMcpServer>())
        {
            McpServerDefinition definition = server switch
            {
                AgentHttpMcpServer http => new HttpMcpServerDefinition(http.Name, http.Endpoint),
                AgentStdioMcpServer stdio => new StdioMcpServerDefinition(stdio.Name, stdio.Command, stdio.Arguments, stdio.Environment),
                _ => throw new ArgumentException($"Unknown MCP server type {server.GetType().Name}.", nameof(servers)),
            };

            definitions.Add(definition);
        }

        return definitions.AsReadOnly();
    }

    /// <summary>
    /// \z anchors at the very end of the input, so a name with a trailing newline is rejected,
    /// which '$' would allow.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]+\\z")]
    private static partial Regex ValidName();
}
