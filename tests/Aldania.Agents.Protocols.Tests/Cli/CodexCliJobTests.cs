/*
 * Drives a live codex app-server through the protocol client: it starts a thread, runs turns,
 * answers command approval requests, interrupts a turn and stops the process, and a second test
 * checks the status provider. Each step sends a request and then reads the shared Messages channel
 * until the expected message type arrives. Each read consumes everything up to and including its
 * target, so the next step starts after it.
 */
using Aldania.Agents.Protocols.Codex;
using Microsoft.Extensions.DependencyInjection;

namespace Aldania.Agents.Protocols.Tests.Cli;

[Collection("cli")]
public sealed class CodexCliJobTests(CliFixture cli)
{
    /// <summary>
    /// Uses the fixture's default 60-second wait.
    /// </summary>
    private static Task<(List<CodexMessage> Seen, T Hit)> Until<T>(ICodexAppServer s, Func<T, bool>? match = null) where T : CodexMessage =>
        CliFixture.Until<CodexMessage, T>(s.Messages, match);

    /// <summary>
    /// Starts a turn with one text input on the given thread and returns the turn id, which
    /// turn/interrupt needs.
    /// </summary>
    private static async Task<string> TurnAsync(ICodexAppServer s, string thread, string text) =>
        (await s.RequestAsync<CodexTurnStartResult>("turn/start", new { threadId = thread, input = new[] { new { type = "text", text } } }))!.Turn.Id;

    /// <summary>
    /// Joins the text of every completed agent message, in read order, with '|'; a single reply
    /// gives its text unchanged.
    /// </summary>
    private static string Said(List<CodexMessage> seen) =>
        string.Join("|", seen.OfType<CodexItemCompleted>().Select(c => c.Item).OfType<CodexAgentMessageItem>().Select(a => a.Text));

    [Fact(Timeout = 120_000)]
    public async Task App_server_streams_turns_asks_for_commands_interrupts_and_stops()
    {
        var work = cli.NewWorkDirectory();
        var s = await cli.Services.GetRequiredService<ICodexAppServerFactory>().StartAsync(new CodexAppServerOptions(CliPath: cli.Codex, WorkingDirectory: work));
        await using (s)
        {
            // Every turn request below needs the thread id returned here.
            var thread = (await s.RequestAsync<CodexThreadStartResult>("thread/start", new { cwd = work, approvalPolicy = "untrusted", sandbox = "workspace-write" }))!.Thread.Id;

            await TurnAsync(s, thread, "hello codex");
            var (seen, done) = await Until<CodexTurnCompleted>(s);
            Assert.Equal("completed", done.Turn.Status);
            // The concatenated deltas must equal the completed message, so no streamed piece is
            // lost or repeated.
            Assert.Equal("Echo: hello codex", string.Concat(seen.OfType<CodexAgentMessageDelta>().Select(d => d.Delta)));
            Assert.Equal("Echo: hello codex", Said(seen));

            // touch is not a known-safe command, so "untrusted" asks before running it.
            foreach (var (file, decision) in new[] { ("accepted.txt", "accept"), ("declined.txt", "decline") })
            {
                // The test expects this prompt to produce an exec_command call for touch, which
                // then waits for approval.
                await TurnAsync(s, thread, $$"""call exec_command {"cmd": "touch {{file}}"}""");
                var (_, ask) = await Until<CodexCommandApprovalRequest>(s);
                Assert.Contains("touch", ask.Command);
                await s.RespondAsync(ask.Id, new { decision });
                (seen, done) = await Until<CodexTurnCompleted>(s);
                Assert.Equal("completed", done.Turn.Status);
                Assert.StartsWith("Tool exec_command returned:", Said(seen));
                // The file exists only after "accept"; after "decline" the turn still completes,
                // but touch never ran.
                Assert.Equal(decision == "accept", File.Exists(Path.Combine(work, file)));
            }

            var turn = await TurnAsync(s, thread, """call exec_command {"cmd": "touch late.txt"}""");
            await Until<CodexCommandApprovalRequest>(s);
            // Interrupting while the approval request is still unanswered must end the turn as
            // interrupted without running the command.
            await s.RequestAsync("turn/interrupt", new { threadId = thread, turnId = turn });
            (_, done) = await Until<CodexTurnCompleted>(s);
            Assert.Equal("interrupted", done.Turn.Status);
            Assert.False(File.Exists(Path.Combine(work, "late.txt")));

            await s.StopAsync();
            // WaitAsync throws after ten seconds if the process hasn't exited, failing the test
            // before the group check.
            await s.Exited.WaitAsync(TimeSpan.FromSeconds(10));
            // Checks the whole process group, so any child processes codex started must be gone
            // too.
            Assert.True(CliFixture.Gone(s.Process.ProcessId));
        }
    }

    [Fact(Timeout = 60_000)]
    public async Task Status_reports_version_and_account_or_not_installed()
    {
        var provider = cli.Services.GetRequiredService<ICodexStatusProvider>();
        var status = await provider.GetStatusAsync(cli.Codex);
        // status.Error becomes the failure message if codex isn't found.
        Assert.True(status.Installed, status.Error);
        Assert.Matches(@"^\d+\.\d+\.\d+$", status.Version);
        Assert.Equal(cli.Codex, status.Path);
        // With the stand-in provider, which needs no OpenAI login, codex reports no account.
        Assert.Equal((false, null, "The Codex CLI is not signed in. Run codex login in a terminal."), (status.LoggedIn, status.AuthMode, status.Error));

        // A path that doesn't exist under the fixture's home must report neither installed nor
        // ready, with an error set.
        var missing = await provider.GetStatusAsync(Path.Combine(cli.Home, "no-codex"));
        Assert.Equal((false, false), (missing.Installed, missing.Ready));
        Assert.NotNull(missing.Error);
    }
}
