/*
 * Unit test of the CLI status provider with a scripted shell. Answers returns a fixed ShellResult
 * for each exact argument string and throws Win32Exception for any other. The theory covers a
 * logged-out JSON answer, an empty auth answer, and a failed version check.
 */
using Aldania.Agents.Protocols.ClaudeCode;
using Aldania.Framework.Infrastructure.Shell;
using Microsoft.Extensions.Logging.Abstractions;

namespace Aldania.Agents.Protocols.Tests;

public sealed class ClaudeStatusTests
{
    private sealed class Answers(Dictionary<string, ShellResult> byArguments) : IShellExecutor
    {
        /// <summary>
        /// Status checks here only run commands to completion, so any attempt to start a process
        /// fails the test.
        /// </summary>
        public Task<IShellProcess> StartProcessAsync(ShellCommand command, CancellationToken ct = default) => throw new NotSupportedException();

        public Task<ShellResult> ExecuteAsync(ShellCommand command, CancellationToken ct = default) =>
            byArguments.TryGetValue(command.Arguments!, out var result) ? Task.FromResult(result) : throw new System.ComponentModel.Win32Exception(2);
    }

    [Theory]
    [InlineData(0, 1, """{"loggedIn":false,"authMethod":"none"}""", "True|2.1.346|False|none|not signed in")]
    [InlineData(0, 1, "", "True|2.1.346|False||login status")]
    [InlineData(127, 0, "", "False||False||boom")]
    public async Task Status_comes_from_version_and_auth_status(int versionExit, int authExit, string auth, string expected)
    {
        var shell = new Answers(new()
        {
            ["--version"] = new(versionExit, "2.1.346 (Claude Code)\n", versionExit == 0 ? "" : "boom"),
            ["auth status"] = new(authExit, auth, ""),
        });
        var status = await new ClaudeCliStatusProvider(shell, new ClaudeCliLocator(), NullLogger<ClaudeCliStatusProvider>.Instance).GetStatusAsync("/x/claude");

        // expected packs Installed|Version|LoggedIn|AuthMethod|error fragment. For example, the
        // empty-auth case expects installed, version 2.1.346 taken from "2.1.346 (Claude Code)",
        // not logged in, no auth method, and an error containing "login status".
        var parts = expected.Split('|');
        Assert.Equal(parts[..4], new[] { $"{status.Installed}", status.Version ?? "", $"{status.LoggedIn}", status.AuthMethod ?? "" });
        Assert.Contains(parts[4], status.Error ?? "");
        // Path is reported only when installed. The failed version check (exit 127) leaves it null
        // and surfaces its stderr "boom" as the error.
        Assert.Equal(status.Installed ? "/x/claude" : null, status.Path);
    }
}
