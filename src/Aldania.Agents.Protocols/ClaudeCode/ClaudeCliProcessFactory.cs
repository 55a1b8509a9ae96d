/*
 * Starts the Claude CLI as a child process in stream-json mode and wraps it in a ClaudeCliProcess.
 * StartAsync validates the working directory, resolves the executable, writes an MCP config file
 * when a server needs one, builds the command line with BuildArguments and launches it in its own
 * process group. The returned process owns the config file and deletes it on disposal; a failed
 * start deletes it here. BuildArguments appends each optional flag only when its option is set,
 * quoting free-text values.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using Aldania.Agents.Protocols.Mcp;
using Aldania.Framework.Infrastructure.Shell;

namespace Aldania.Agents.Protocols.ClaudeCode;

/// <inheritdoc />
internal sealed class ClaudeCliProcessFactory : IClaudeCliProcessFactory
{
    /// <remarks>
    /// <c>--permission-prompt-tool stdio</c> is what turns permission decisions
    /// into control requests on our side of the pipe.
    /// </remarks>
    private const string BaseArguments =
        "-p " +
        "--input-format stream-json " +
        "--output-format stream-json " +
        "--verbose " +
        "--permission-prompt-tool stdio";

    private readonly IShellExecutor _shellExecutor;
    private readonly ClaudeCliLocator _locator;
    private readonly ILoggerFactory _loggerFactory;

    public ClaudeCliProcessFactory(
        IShellExecutor shellExecutor,
        ClaudeCliLocator locator,
        ILoggerFactory loggerFactory)
    {
        _shellExecutor = shellExecutor;
        _locator = locator;
        _loggerFactory = loggerFactory;
    }

    /// <inheritdoc />
    public async Task<IClaudeCliProcess> StartAsync(ClaudeCliOptions options, CancellationToken ct = default)
    {
        // Checked before any config file is written, so an invalid call leaves nothing behind.
        ArgumentException.ThrowIfNullOrWhiteSpace(options.WorkingDirectory);

        var cli = _locator.Resolve(options.CliPath).Require();

        // Written before the CLI so a failed start still sweeps it up. A stdio
        // server's environment variables would otherwise travel in --mcp-config.
        var configFile = ClaudeMcpConfig.NeedsFile(options.McpServers)
            ? ClaudeMcpConfig.WriteFile(options.McpServers!)
            : null;

        try
        {
            // Its own process group lets the wrapper's StopAsync stop the CLI together with its
            // descendants.
            var command = new ShellCommand { Command = cli }
                .WithArguments(BuildArguments(options, configFile))
                .WithWorkingDirectory(options.WorkingDirectory)
                .WithOwnProcessGroup();

            // Applied only when given; without it the command keeps its default environment.
            if (options.Environment is { } environment)
            {
                command = command.WithEnvironment(environment);
            }

            var process = await _shellExecutor.StartProcessAsync(command, ct);
            var logger = _loggerFactory.CreateLogger<ClaudeCliProcess>();
            // Ownership of the config file passes to the process here.
            return new ClaudeCliProcess(process, logger, mcpConfigFile: configFile);
        }
        catch
        {
            // Any failure, cancellation included, deletes the config file before rethrowing;
            // DeleteFile is also called when configFile is null.
            ClaudeMcpConfig.DeleteFile(configFile);
            throw;
        }
    }

    /// <summary>
    /// Builds the command line as a string without starting anything, e.g. a model id adds "
    /// --model" and the quoted id after BaseArguments and the permission mode.
    /// </summary>
    internal static string BuildArguments(ClaudeCliOptions options, string? mcpConfigFile = null)
    {
        var builder = new StringBuilder(BaseArguments);

        // The permission mode is always appended, unlike the optional flags below.
        builder.Append(" --permission-mode ").Append(options.PermissionMode.ToCliFlag());

        if (!string.IsNullOrWhiteSpace(options.ModelId))
        {
            builder.Append(" --model ").Append(ClaudeCliArguments.Quote(options.ModelId));
        }

        if (!string.IsNullOrWhiteSpace(options.ResumeSessionId))
        {
            builder.Append(" --resume ").Append(ClaudeCliArguments.Quote(options.ResumeSessionId));
        }

        if (!string.IsNullOrWhiteSpace(options.SystemPromptAppendix))
        {
            builder.Append(" --append-system-prompt ").Append(ClaudeCliArguments.Quote(options.SystemPromptAppendix));
        }

        if (options.McpServers is { Count: > 0 } servers)
        {
            // Environment variables of a stdio server must never appear on the command line.
            if (mcpConfigFile is null && ClaudeMcpConfig.NeedsFile(servers))
            {
                throw new InvalidOperationException(
                    "A stdio MCP server with environment variables needs its config in a file, " +
                    "never on the command line.");
            }

            // With a file its path is passed; otherwise the built config string itself, quoted,
            // becomes the argument.
            var config = mcpConfigFile ?? ClaudeMcpConfig.Build(servers);
            builder.Append(" --mcp-config ").Append(ClaudeCliArguments.Quote(config));
        }

        // Appended whether or not any MCP servers are given.
        if (options.StrictMcpConfig)
        {
            builder.Append(" --strict-mcp-config");
        }

        if (!string.IsNullOrWhiteSpace(options.Effort))
        {
            builder.Append(" --effort ").Append(ClaudeCliArguments.Quote(options.Effort));
        }

        if (options.MaxBudgetUsd is { } budget)
        {
            builder.Append(" --max-budget-usd ").Append(ClaudeCliArguments.FormatBudget(budget));
        }

        // A null list adds nothing.
        foreach (var directory in options.AdditionalDirectories ?? [])
        {
            builder.Append(" --add-dir ").Append(ClaudeCliArguments.Quote(directory));
        }

        foreach (var extra in options.AdditionalArguments ?? [])
        {
            // Each extra argument is quoted as one token and comes after every known flag.
            builder.Append(' ').Append(ClaudeCliArguments.Quote(extra));
        }

        return builder.ToString();
    }
}
