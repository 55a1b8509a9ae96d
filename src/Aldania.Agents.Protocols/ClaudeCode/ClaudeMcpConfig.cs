/*
 * Builds the JSON for the Claude CLI's `--mcp-config` option and, when it is needed, writes it to
 * a temp file. NeedsFile says whether any stdio server carries environment variables; if so, the
 * caller writes the text from Build with WriteFile and later passes the path to DeleteFile. Build
 * gives each server one entry under its name, and Stdio adds the env object only when variables
 * exist.
 */
using System.Text.Json.Nodes;
using Aldania.Agents.Protocols.Mcp;

namespace Aldania.Agents.Protocols.ClaudeCode;

/// <summary>The <c>--mcp-config</c> JSON, inline or in a private temp file.</summary>
internal static class ClaudeMcpConfig
{
    /// <summary>True when a stdio server carries environment variables, which must never go on argv.</summary>
    public static bool NeedsFile(IReadOnlyList<McpServerDefinition>? servers) =>
        servers?.Any(server => server is StdioMcpServerDefinition { Environment.Count: > 0 }) ?? false;

    /// <summary>Writes the config to a new temp file readable only by the user and returns its path.</summary>
    public static string WriteFile(IReadOnlyList<McpServerDefinition> servers)
    {
        // The GUID makes a new name for each call, and CreateNew throws rather than overwrite an
        // existing file.
        var path = Path.Combine(Path.GetTempPath(), $"aldania-mcp-{Guid.NewGuid():N}.json");
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
        {
            // The mode is set when the file is created, so no moment exists in which other users
            // could read it.
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        using var writer = new StreamWriter(path, options);
        writer.Write(Build(servers));
        return path;
    }

    public static void DeleteFile(string? path)
    {
        // A null path means no file was written, so there is nothing to delete.
        if (path is null)
        {
            return;
        }

        try
        {
            File.Delete(path);
        }
        catch (Exception)
        {
            // Best effort: the file lives in the temp folder.
        }
    }

    /// <summary><c>{"mcpServers":{"name":{"type":"http","url":…}|{"type":"stdio","command":…,"args":[…],"env":{…}}}}</c>.</summary>
    public static string Build(IReadOnlyList<McpServerDefinition> servers)
    {
        var entries = new JsonObject();
        foreach (var server in servers)
        {
            // Servers that share a name collapse to one entry, and the later one wins.
            entries[server.Name] = server switch
            {
                HttpMcpServerDefinition http => new JsonObject { ["type"] = "http", ["url"] = http.Endpoint.AbsoluteUri },
                StdioMcpServerDefinition stdio => Stdio(stdio),
                _ => throw new NotSupportedException($"Unknown MCP server definition {server.GetType().Name}."),
            };
        }

        return new JsonObject { ["mcpServers"] = entries }.ToJsonString();
    }

    private static JsonObject Stdio(StdioMcpServerDefinition server)
    {
        var entry = new JsonObject
        {
            ["type"] = "stdio",
            ["command"] = server.Command,
            ["args"] = new JsonArray((server.Arguments ?? []).Select(argument => (JsonNode?)argument).ToArray()),
        };
        // Env is left out when null or empty, the same test NeedsFile uses.
        if (server.Environment is { Count: > 0 } environment)
        {
            var env = new JsonObject();
            foreach (var (name, value) in environment)
            {
                env[name] = value;
            }

            entry["env"] = env;
        }

        return entry;
    }
}
