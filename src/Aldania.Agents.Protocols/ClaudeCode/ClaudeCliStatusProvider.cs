using System.Text.Json;
using Microsoft.Extensions.Logging;
using Aldania.Framework.Infrastructure.Shell;

namespace Aldania.Agents.Protocols.ClaudeCode;

/// <summary>Builds the Claude CLI's status from <c>claude --version</c> and <c>claude auth status</c>.</summary>
internal sealed class ClaudeCliStatusProvider : IClaudeCliStatusProvider
{
    private const string SignedOut = "The Claude CLI is not signed in. Run claude in a terminal and log in.";
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(20);

    private readonly IShellExecutor _shellExecutor;
    private readonly ClaudeCliLocator _locator;
    private readonly ILogger<ClaudeCliStatusProvider> _logger;

    public ClaudeCliStatusProvider(IShellExecutor shellExecutor, ClaudeCliLocator locator, ILogger<ClaudeCliStatusProvider> logger)
    {
        _shellExecutor = shellExecutor;
        _locator = locator;
        _logger = logger;
    }

    public async Task<ClaudeCliStatus> GetStatusAsync(string? cliPath = null, CancellationToken ct = default)
    {
        var resolution = _locator.Resolve(cliPath);
        if (resolution.Command is not { } command)
        {
            return new ClaudeCliStatus(false, null, null, false, null, resolution.Problem);
        }

        var version = await RunAsync(command, "--version", ct);
        if (version is not { Success: true })
        {
            var detail = version?.StandardError.Trim();
            return new ClaudeCliStatus(false, null, null, false, null,
                string.IsNullOrEmpty(detail) ? $"Could not run {command} --version." : detail);
        }

        // "2.1.346 (Claude Code)": the version is the first token.
        var first = version.StandardOutput.Trim().Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
        var installed = new ClaudeCliStatus(true, first.Length > 0 ? first[0] : null, command, false, null, null);

        // auth status prints JSON whatever its exit code; 1 means logged out.
        var auth = await RunAsync(command, "auth status", ct);
        try
        {
            using var document = JsonDocument.Parse(auth?.StandardOutput ?? "");
            var root = document.RootElement;
            var loggedIn = root.TryGetProperty("loggedIn", out var value) && value.ValueKind == JsonValueKind.True;
            var method = root.TryGetProperty("authMethod", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
            return installed with { LoggedIn = loggedIn, AuthMethod = method, Error = loggedIn ? null : SignedOut };
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException)
        {
            _logger.LogDebug(error, "Could not read claude auth status");
            return installed with { Error = "Could not read the Claude CLI's login status." };
        }
    }

    private async Task<ShellResult?> RunAsync(string command, string arguments, CancellationToken ct)
    {
        try
        {
            return await _shellExecutor.ExecuteAsync(
                new ShellCommand { Command = command }
                    .WithArguments(arguments)
                    .WithTimeout(CommandTimeout)
                    .WithOwnProcessGroup(),
                ct);
        }
        catch (Exception error) when (error is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogDebug(error, "Could not run {Command} {Arguments}", command, arguments);
            return null;
        }
    }
}
