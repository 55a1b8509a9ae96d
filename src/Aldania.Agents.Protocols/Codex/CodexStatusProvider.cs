/*
 * Reports whether the Codex CLI is installed and signed in. GetStatusAsync resolves the executable
 * through the locator and runs it with --version. Only if that succeeds does it start an app
 * server and send an account/read request. Failures at each stage become error text on the
 * returned CodexCliStatus instead of exceptions, except a cancellation requested through the
 * caller's token. Any app server that was started is stopped and disposed once the account read
 * ends.
 */
using Microsoft.Extensions.Logging;
using Aldania.Framework.Infrastructure.Shell;

namespace Aldania.Agents.Protocols.Codex;

internal sealed class CodexStatusProvider : ICodexStatusProvider
{
    private const string VersionPrefix = "codex-cli ";
    private const string SignedOut = "The Codex CLI is not signed in. Run codex login in a terminal.";
    /// <summary>
    /// Bounds the --version run so that an executable that hangs cannot stall the status check.
    /// </summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(20);

    private readonly IShellExecutor _shellExecutor;
    private readonly CodexCliLocator _locator;
    private readonly ICodexAppServerFactory _factory;
    private readonly ILogger<CodexStatusProvider> _logger;

    public CodexStatusProvider(
        IShellExecutor shellExecutor, CodexCliLocator locator, ICodexAppServerFactory factory,
        ILogger<CodexStatusProvider> logger)
    {
        _shellExecutor = shellExecutor;
        _locator = locator;
        _factory = factory;
        _logger = logger;
    }

    public async Task<CodexCliStatus> GetStatusAsync(string? cliPath = null, CancellationToken ct = default)
    {
        CodexCliCommand resolution = await _locator.ResolveAsync(cliPath, ct);
        string? command = resolution.Command;
        if (command is null)
        {
            // The locator found no command, so the status carries its problem text and leaves
            // every other field empty.
            return new CodexCliStatus(false, null, null, false, null, null, resolution.Problem);
        }

        CommandOutcome version = await RunVersionAsync(command, ct);

        if (!version.Success)
        {
            return new CodexCliStatus(false, null, null, false, null, null, version.Error);
        }

        // The installed status is built first so that an account failure still reports the version
        // and the path.
        var installed = new CodexCliStatus(true, ReadVersion(version.Output), command, false, null, null, null);
        return await ReadAccountAsync(installed, cliPath, ct);
    }

    private async Task<CodexCliStatus> ReadAccountAsync(
        CodexCliStatus installed, string? cliPath, CancellationToken ct)
    {
        ICodexAppServer? server = null;
        try
        {
            server = await _factory.StartAsync(CodexAppServerOptions.ForStatus(cliPath), ct);
            CodexAccountResult? account = await server.RequestAsync<CodexAccountResult>(
                "account/read", new CodexAccountReadRequest(false), ct);
            CodexAccount? identity = account?.Account;

            // A null response and a response with a null Account both count as signed out, giving
            // LoggedIn false and the SignedOut message.
            return identity is null
                ? installed with { Error = SignedOut }
                : installed with { LoggedIn = true, AuthMode = identity.Type, Plan = identity.PlanType };
        }
        catch (Exception error) when (error is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // Because of the filter, a cancellation ends up here and is reported as an error
            // unless it came from this caller's token.
            _logger.LogDebug(error, "Could not read the Codex account");
            return installed with { Error = error.Message };
        }
        finally
        {
            if (server is not null)
            {
                await StopAsync(server);
            }
        }
    }

    private async Task StopAsync(ICodexAppServer server)
    {
        try
        {
            // A failed stop is logged and swallowed so it cannot replace the status already
            // chosen, and disposal still runs in the finally block.
            await server.StopAsync();
        }
        catch (Exception error)
        {
            _logger.LogDebug(error, "Could not stop the Codex app server cleanly");
        }
        finally
        {
            await server.DisposeAsync();
        }
    }

    private async Task<CommandOutcome> RunVersionAsync(string command, CancellationToken ct)
    {
        try
        {
            ShellResult result = await _shellExecutor.ExecuteAsync(
                new ShellCommand { Command = command }
                    .WithArguments("--version")
                    .WithTimeout(CommandTimeout)
                    .WithOwnProcessGroup(),
                ct);

            // Trimmed standard error becomes the error text, or a generic message naming the
            // command if it is empty. The text is set even on success but is read only on failure.
            string detail = result.StandardError.Trim();
            return new CommandOutcome(
                result.Success,
                result.StandardOutput,
                detail.Length > 0 ? detail : $"Could not run {command} --version.");
        }
        catch (Exception error) when (error is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogDebug(error, "Could not run {Command} --version", command);
            return new CommandOutcome(false, string.Empty, $"Could not start {command}.");
        }
    }

    private static string? ReadVersion(string output)
    {
        // Only the first output line is used. If it starts with "codex-cli ", the prefix is
        // dropped and the rest is trimmed; any other line is returned whole. An empty result
        // becomes null.
        string firstLine = output.Split('\n', 2)[0].Trim();
        string version = firstLine.StartsWith(VersionPrefix, StringComparison.Ordinal)
            ? firstLine[VersionPrefix.Length..].Trim()
            : firstLine;

        return version.Length > 0 ? version : null;
    }

    private sealed record CommandOutcome(bool Success, string Output, string Error);
}
