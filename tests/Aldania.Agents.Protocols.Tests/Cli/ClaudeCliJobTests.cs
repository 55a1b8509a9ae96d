/*
 * End-to-end tests of the session process, one-shot runner, status provider and transcript reader
 * against the executable at cli.Claude from the shared "cli" fixture. As asserted here, it answers
 * a prompt with "Echo: <prompt>" and runs a tool when sent "call <Tool> <json>". Until reads the
 * process's message stream up to the first message of the wanted type and returns what it saw
 * along the way. Sharing the xUnit "cli" collection keeps these tests from running in parallel
 * with the rest of that collection.
 */
using System.Text.Json;
using Aldania.Agents.Protocols.ClaudeCode;
using Microsoft.Extensions.DependencyInjection;

namespace Aldania.Agents.Protocols.Tests.Cli;

[Collection("cli")]
public sealed class ClaudeCliJobTests(CliFixture cli)
{
    /// <summary>
    /// Each session starts in default permission mode, in a work directory passed in by the caller.
    /// </summary>
    private Task<IClaudeCliProcess> StartAsync(string work) =>
        cli.Services.GetRequiredService<IClaudeCliProcessFactory>().StartAsync(new ClaudeCliOptions(work, ClaudePermissionMode.Default, CliPath: cli.Claude));

    private static Task<(List<ClaudeStreamMessage> Seen, T Hit)> Until<T>(IClaudeCliProcess p, Func<T, bool>? match = null) where T : ClaudeStreamMessage =>
        CliFixture.Until<ClaudeStreamMessage, T>(p.Messages, match);

    private static async Task<ClaudeControlRequestMessage> AskAsync(IClaudeCliProcess p, string command)
    {
        // The doubled braces produce literal braces, so the message reads call Bash {"command":
        // "<command>"}.
        await p.SendUserMessageAsync($"call Bash {{\"command\": \"{command}\"}}");
        var (_, ask) = await Until<ClaudeControlRequestMessage>(p);
        Assert.Equal(("can_use_tool", "Bash"), (ask.Request.Subtype, ask.Request.ToolName));
        return ask;
    }

    private static async Task<string?> ResultAsync(IClaudeCliProcess p) => (await Until<ClaudeResultStreamMessage>(p)).Hit.Result;

    [Fact(Timeout = 120_000)]
    public async Task Session_talks_asks_for_tools_switches_mode_interrupts_and_stops()
    {
        var work = cli.NewWorkDirectory();
        var p = await StartAsync(work);
        await using (p)
        {
            await p.SendUserMessageAsync("hello there");
            var (seen, result) = await Until<ClaudeResultStreamMessage>(p);
            // The init system message must carry a non-empty session id.
            Assert.Contains(seen, m => m is ClaudeSystemStreamMessage { Subtype: "init" } && m.SessionId is { Length: > 0 });
            Assert.Contains(seen, m => m is ClaudeAssistantStreamMessage a && a.Message.Content!.OfType<ClaudeTextBlock>().Any(t => t.Text == "Echo: hello there"));
            Assert.Equal((false, "Echo: hello there"), (result.IsError, result.Result));

            // echo alone would run unasked, being read-only.
            var ask = await AskAsync(p, "touch allowed.txt; echo from-bash");
            // Allow hands the original tool input back unchanged.
            await p.RespondToControlRequestAsync(ask.RequestId, ClaudeControlResponseBody.Allow(ask.Request.Input!.Value));
            Assert.Equal("Tool Bash returned: from-bash", await ResultAsync(p));
            Assert.True(File.Exists(Path.Combine(work, "allowed.txt")));

            ask = await AskAsync(p, "touch denied.txt");
            // The deny reason comes back in the turn's result, and the command must not have run.
            await p.RespondToControlRequestAsync(ask.RequestId, ClaudeControlResponseBody.Deny("not on my watch"));
            Assert.Contains("not on my watch", await ResultAsync(p));
            Assert.False(File.Exists(Path.Combine(work, "denied.txt")));

            // acceptEdits lets a file write in the working directory through without asking.
            await p.SetPermissionModeAsync(ClaudePermissionMode.AcceptEdits);
            var file = Path.Combine(work, "edit.txt");
            await p.SendUserMessageAsync($"call Write {JsonSerializer.Serialize(new { file_path = file, content = "written" })}");
            // In acceptEdits mode no control request may appear before the turn's result.
            var (writeSeen, _) = await Until<ClaudeResultStreamMessage>(p);
            Assert.DoesNotContain(writeSeen, m => m is ClaudeControlRequestMessage);
            Assert.Equal("written", File.ReadAllText(file));

            // Back in default mode, touch asks again; the turn is interrupted while it waits.
            await p.SetPermissionModeAsync(ClaudePermissionMode.Default);
            await AskAsync(p, "touch late.txt");
            // Interrupting while the permission request is still unanswered must still end the
            // turn with a result, and the command never runs.
            await p.InterruptAsync();
            await Until<ClaudeResultStreamMessage>(p);
            Assert.False(File.Exists(Path.Combine(work, "late.txt")));

            await p.StopAsync();
            // Exit is awaited with a ten-second bound before checking that the process id is gone.
            await p.Exited.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.True(CliFixture.Gone(p.Process.ProcessId));
        }
    }

    [Fact(Timeout = 120_000)]
    public async Task One_shot_runs_json_with_and_without_schema_and_text()
    {
        var runner = cli.Services.GetRequiredService<IClaudeCliRunner>();
        var work = cli.NewWorkDirectory();
        // Each run is bounded by Timeout. The JSON run reports exit code, error flag, result and a
        // positive input token count.
        var plain = await runner.RunJsonAsync(new ClaudeCliPrintOptions(work, "plain words", CliPath: cli.Claude, Timeout: TimeSpan.FromSeconds(60)));
        Assert.Equal((0, false, "Echo: plain words"), (plain.ExitCode, plain.Output!.IsError, plain.Output.Result));
        Assert.True(plain.Output.InputTokens > 0);

        const string Schema = """{"type":"object","properties":{"n":{"type":"number"}},"required":["n"]}""";
        // With a schema, the answer comes back in StructuredOutput, where n is read as 7.
        var shaped = await runner.RunJsonAsync(new ClaudeCliPrintOptions(work, """Answer with {"n": 7}""", JsonSchema: Schema, CliPath: cli.Claude, Timeout: TimeSpan.FromSeconds(60)));
        Assert.Equal(7, shaped.Output!.StructuredOutput!.Value.GetProperty("n").GetInt32());

        // RunAsync returns the plain text output rather than a JSON envelope.
        var text = await runner.RunAsync(new ClaudeCliRunOptions(work, "just text", CliPath: cli.Claude, Timeout: TimeSpan.FromSeconds(60)));
        Assert.Equal((0, "Echo: just text"), (text.ExitCode, text.Output));
    }

    [Fact(Timeout = 60_000)]
    public async Task Status_reports_version_and_login_or_not_installed()
    {
        var provider = cli.Services.GetRequiredService<IClaudeCliStatusProvider>();
        var status = await provider.GetStatusAsync(cli.Claude);
        // The fixture CLI is expected to report an api_key login and a version of the form
        // major.minor.patch.
        Assert.Equal((true, true, "api_key", cli.Claude, true), (status.Installed, status.LoggedIn, status.AuthMethod, status.Path, status.Ready));
        Assert.Matches(@"^\d+\.\d+\.\d+$", status.Version);

        // A path that does not exist under the fixture home gives not installed, not ready, and an
        // error.
        var missing = await provider.GetStatusAsync(Path.Combine(cli.Home, "no-claude"));
        Assert.Equal((false, false), (missing.Installed, missing.Ready));
        Assert.NotNull(missing.Error);
    }

    [Fact(Timeout = 120_000)]
    public async Task Transcript_reader_reads_what_the_cli_wrote()
    {
        var work = cli.NewWorkDirectory();
        // The session id is captured from the first result so the transcript can be read after the
        // process has stopped.
        string? session;
        await using (var p = await StartAsync(work))
        {
            await p.SendUserMessageAsync("keep this line");
            session = (await Until<ClaudeResultStreamMessage>(p)).Hit.SessionId;
            await p.SendUserMessageAsync("""call Bash {"command": "echo listed"}""");
            Assert.Equal("Tool Bash returned: listed", await ResultAsync(p));
            await p.StopAsync();
        }

        // Reading happens after the process is disposed, keyed by work directory and session. Tool
        // use appears as its own role, with the tool name and input.
        var entries = await cli.Services.GetRequiredService<ClaudeTranscriptReader>().ReadAsync(work, session!, 50);
        Assert.Contains(entries, e => e is { Role: ClaudeTranscriptRole.User, Text: "keep this line" });
        Assert.Contains(entries, e => e is { Role: ClaudeTranscriptRole.Assistant, Text: "Echo: keep this line" });
        Assert.Contains(entries, e => e.Role == ClaudeTranscriptRole.ToolUse && e.ToolName == "Bash" && e.ToolInput!.Value.GetProperty("command").GetString() == "echo listed");
        Assert.Contains(entries, e => e is { Role: ClaudeTranscriptRole.Assistant, Text: "Tool Bash returned: listed" });
    }
}
