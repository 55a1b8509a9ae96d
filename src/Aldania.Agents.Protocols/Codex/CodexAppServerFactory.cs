/*
 * Starts a Codex CLI "app-server" process for a session and runs the initialize handshake on it
 * before handing it back. Each MCP server in the options becomes a set of "-c" config overrides,
 * and the caller's environment is merged with every stdio server's variables into one map for the
 * process. When StrictMcpConfig is set, the CLI is first run with "mcp list --json" under the same
 * overrides and environment. Every enabled server that listing reports but the options did not
 * request then gets an "enabled=false" override on the app-server command line.
 */
using Microsoft.Extensions.Logging;
using Aldania.Agents.Protocols.ClaudeCode;
using Aldania.Agents.Protocols.Mcp;
using Aldania.Framework.Infrastructure.Shell;

namespace Aldania.Agents.Protocols.Codex;

internal sealed class CodexAppServerFactory : ICodexAppServerFactory
{
    /// <summary>
    /// Bounds only the "mcp list" run; the app-server process itself is started with no timeout
    /// here.
    /// </summary>
    private static readonly TimeSpan ListTimeout = TimeSpan.FromSeconds(20);

    private readonly IShellExecutor _shellExecutor;
    private readonly CodexCliLocator _locator;
    private readonly ILoggerFactory _loggerFactory;
    private readonly TimeSpan? _requestTimeout;
    private readonly TimeSpan? _stopTimeout;

    public CodexAppServerFactory(IShellExecutor shellExecutor, CodexCliLocator locator, ILoggerFactory loggerFactory)
        : this(shellExecutor, locator, loggerFactory, null, null)
    {
    }

    /// <summary>
    /// Lets the request and stop timeouts be set; the public constructor passes null for both, and
    /// CodexAppServer decides what null means.
    /// </summary>
    internal CodexAppServerFactory(
        IShellExecutor shellExecutor,
        CodexCliLocator locator,
        ILoggerFactory loggerFactory,
        TimeSpan? requestTimeout,
        TimeSpan? stopTimeout)
    {
        _shellExecutor = shellExecutor;
        _locator = locator;
        _loggerFactory = loggerFactory;
        _requestTimeout = requestTimeout;
        _stopTimeout = stopTimeout;
    }

    public async Task<ICodexAppServer> StartAsync(CodexAppServerOptions options, CancellationToken ct = default)
    {
        // When the locator found no CLI, Require throws InvalidOperationException with the
        // locator's reason, so no process is started.
        var cli = (await _locator.ResolveAsync(options.CliPath, ct)).Require();

        // The listing has to finish before the app-server starts, because the disabling overrides
        // go into its command line; without StrictMcpConfig no listing is run at all.
        IReadOnlyList<string> disabledServers = options.StrictMcpConfig ? await ListUnrequestedServersAsync(cli, options, ct) : [];

        var command = new ShellCommand { Command = cli }
            .WithArguments(BuildArguments(options, disabledServers))
            .WithOwnProcessGroup();

        if (!string.IsNullOrWhiteSpace(options.WorkingDirectory))
        {
            command = command.WithWorkingDirectory(options.WorkingDirectory);
        }

        // An empty map is not passed on, so in that case the command keeps whatever environment
        // the executor gives it by default.
        var environment = BuildEnvironment(options);
        if (environment.Count > 0)
        {
            command = command.WithEnvironment(environment);
        }

        var process = await _shellExecutor.StartProcessAsync(command, ct);

        var server = new CodexAppServer(
            process,
            _loggerFactory.CreateLogger<CodexAppServer>(),
            _requestTimeout,
            _stopTimeout);

        // If the handshake fails or is cancelled, the server is disposed before the exception is
        // rethrown, so the caller never receives a server whose handshake did not complete.
        try
        {
            await server.RequestAsync(
                "initialize",
                new
                {
                    clientInfo = new
                    {
                        name = "aldania-agents",
                        title = "Aldania Agents",
                        version = options.ClientVersion
                    }
                },
                ct);

            // Sent only after the initialize request has been awaited, so the notification always
            // follows the request's completion.
            await server.NotifyAsync("initialized", ct);
        }
        catch
        {
            await server.DisposeAsync();
            throw;
        }

        return server;
    }

    /// <summary>
    /// Starts with "app-server", adds the MCP overrides, then one "enabled=false" override per
    /// disabled name; for example disabledServers ["old"] appends " -c " plus the quoted text
    /// mcp_servers.old.enabled=false.
    /// </summary>
    internal static string BuildArguments(CodexAppServerOptions options, IReadOnlyList<string>? disabledServers = null)
    {
        var arguments = new System.Text.StringBuilder("app-server").Append(Overrides(options));

        // Names from ListUnrequestedServersAsync are either bare safe names or already
        // TOML-quoted, so they are inserted unchanged into the dotted key.
        foreach (var name in disabledServers ?? [])
        {
            Override(arguments, $"mcp_servers.{name}.enabled=false");
        }

        return arguments.ToString();
    }

    /// <summary>
    /// Copies the caller's variables with an ordinal comparer, then adds each stdio server's
    /// variables in list order; HTTP servers add nothing.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> BuildEnvironment(CodexAppServerOptions options)
    {
        var environment = new Dictionary<string, string>(
            options.Environment ?? new Dictionary<string, string>(),
            StringComparer.Ordinal);

        foreach (var server in (options.McpServers ?? [])
            .OfType<StdioMcpServerDefinition>())
        {
            foreach (var (name, value) in server.Environment ?? new Dictionary<string, string>())
            {
                // A name repeated with the same value is accepted; a different value throws,
                // whether the clash is with the caller's environment or with an earlier stdio
                // server. For example, A=1 in the options with A=2 on a server throws.
                if (environment.TryGetValue(name, out var existing) && existing != value)
                {
                    throw new ArgumentException(
                        $"The environment variable {name} is given two different values.",
                        nameof(options));
                }

                environment[name] = value;
            }
        }

        return environment;
    }

    private static string Overrides(CodexAppServerOptions options)
    {
        var arguments = new System.Text.StringBuilder();

        var parentEnvironment = options.Environment?.Keys ?? [];

        // Servers are ordered by name with an ordinal comparison, so the same set of servers
        // always yields the same argument text whatever its list order.
        foreach (var server in (options.McpServers ?? []).OrderBy(server => server.Name, StringComparer.Ordinal))
        {
            // Names go unquoted into dotted TOML keys, so any name outside ASCII letters, digits,
            // '-' and '_' is rejected before any override for it is built.
            if (!IsSafeName(server.Name))
            {
                throw new ArgumentException(
                    "An MCP server name may hold only letters, digits, '-' and '_'.",
                    nameof(options));
            }

            switch (server)
            {
                case HttpMcpServerDefinition http:
                    Override(arguments, $"mcp_servers.{http.Name}.url={TomlString(http.Endpoint.AbsoluteUri)}");
                    break;
                case StdioMcpServerDefinition stdio:
                    Override(arguments, $"mcp_servers.{stdio.Name}.command={TomlString(stdio.Command)}");

                    // A null or empty argument list leaves out the args key entirely.
                    if (stdio.Arguments is { Count: > 0 } commandArguments)
                    {
                        Override(arguments, $"mcp_servers.{stdio.Name}.args=[{string.Join(",", commandArguments.Select(TomlString))}]");
                    }

                    // Only variable names are passed here; the values reach the server through the
                    // process environment. For example, caller keys {B, A} and server keys {A, C}
                    // give ["A","B","C"].
                    var allow = parentEnvironment
                        .Concat(stdio.Environment?.Keys ?? [])
                        .Distinct(StringComparer.Ordinal)
                        .OrderBy(name => name, StringComparer.Ordinal)
                        .ToList();

                    if (allow.Count > 0)
                    {
                        Override(arguments, $"mcp_servers.{stdio.Name}.env_vars=[{string.Join(",", allow.Select(TomlString))}]");
                    }

                    break;
                // Any definition type other than HTTP or stdio stops argument building with an
                // exception.
                default:
                    throw new ArgumentException(
                        $"Unknown MCP server type {server.GetType().Name}.",
                        nameof(options));
            }
        }

        return arguments.ToString();
    }

    private static void Override(System.Text.StringBuilder arguments, string value)
    {
        arguments.Append(" -c ").Append(ClaudeCliArguments.Quote(value));
    }

    /// <summary>
    /// Lists the MCP servers the Codex CLI has configured and enabled that were not asked for,
    /// so that they can be turned off when the process starts. Only the CLI's JSON answer is read.
    /// </summary>
    private async Task<IReadOnlyList<string>> ListUnrequestedServersAsync(
        string cli,
        CodexAppServerOptions options,
        CancellationToken ct)
    {
        // Runs the listing under the same overrides, working directory and environment as the
        // app-server, so it sees the configuration the session will see.
        var command = new ShellCommand { Command = cli }
            .WithArguments($"mcp list --json{Overrides(options)}")
            .WithTimeout(ListTimeout)
            .WithOwnProcessGroup();

        if (!string.IsNullOrWhiteSpace(options.WorkingDirectory))
        {
            command = command.WithWorkingDirectory(options.WorkingDirectory);
        }

        var environment = BuildEnvironment(options);
        if (environment.Count > 0)
        {
            command = command.WithEnvironment(environment);
        }

        try
        {
            var result = await _shellExecutor.ExecuteAsync(command, ct);

            if (!result.Success)
            {
                throw new InvalidOperationException(
                    $"Listing the Codex CLI's MCP servers exited with code {result.ExitCode}.");
            }

            // Requested names are compared ordinally, the same comparison used when sorting and
            // merging.
            var requested = (options.McpServers ?? []).Select(server => server.Name).ToHashSet(StringComparer.Ordinal);

            using var document = System.Text.Json.JsonDocument.Parse(result.StandardOutput);

            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array)
            {
                throw new InvalidOperationException("The Codex CLI's MCP server list was not a JSON array.");
            }

            var disabled = new List<string>();

            foreach (var entry in document.RootElement.EnumerateArray())
            {
                // An entry counts only when it is an object with a string "name" and an "enabled"
                // of JSON true; anything else is skipped without error.
                if (entry.ValueKind == System.Text.Json.JsonValueKind.Object
                    && entry.TryGetProperty("name", out var name)
                    && name.ValueKind == System.Text.Json.JsonValueKind.String
                    && entry.TryGetProperty("enabled", out var enabled)
                    && enabled.ValueKind == System.Text.Json.JsonValueKind.True)
                {
                    var serverName = name.GetString();

                    if (serverName is not null && !requested.Contains(serverName))
                    {
                        // An unsafe name is TOML-quoted so it still forms one key segment; for
                        // example my server becomes mcp_servers."my server".enabled=false.
                        disabled.Add(IsSafeName(serverName) ? serverName : TomlString(serverName));
                    }
                }
            }

            return disabled;
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or InvalidOperationException or TimeoutException or IOException or System.ComponentModel.Win32Exception)
        {
            // With StrictMcpConfigRequired, which defaults to true, the failure stops the start;
            // otherwise it is logged at debug level and no servers are turned off.
            if (options.StrictMcpConfigRequired)
            {
                throw new InvalidOperationException(
                    "The Codex CLI's configured MCP servers could not be listed, so they cannot be turned off.",
                    exception);
            }
            else
            {
                _loggerFactory.CreateLogger<CodexAppServerFactory>().LogDebug(exception, "Listing the Codex CLI's MCP servers failed; starting without turning any off");
                return [];
            }
        }
    }

    internal static string TomlString(string value)
    {
        var builder = new System.Text.StringBuilder("\"");

        foreach (var character in value)
        {
            builder.Append(character switch
            {
                '\\' => "\\\\",
                '"' => "\\\"",
                '\n' => "\\n",
                '\r' => "\\r",
                '\t' => "\\t",
                _ when char.IsControl(character) => $"\\u{(int)character:X4}",
                _ => character.ToString()
            });
        }

        return builder.Append('"').ToString();
    }

    /// <summary>
    /// An empty name fails, and so does a name such as "my.server", because '.' is not in the
    /// allowed set.
    /// </summary>
    private static bool IsSafeName(string name)
    {
        return name.Length > 0 && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
    }
}
