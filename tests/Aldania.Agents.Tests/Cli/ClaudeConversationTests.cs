/*
 * Drives a Claude Code conversation through the cli fixture from start to end. It covers a plain
 * reply with usage and a session id, and Bash approvals both granted and denied. It also covers an
 * error turn and an AskUserQuestion answered through edited input. It then switches permission
 * mode and model, interrupts a running command and stops, after which it resumes the same session
 * and checks the reply and that no tagged process remains. The second class reads the finished
 * session's transcript back into entries and starts a resumed conversation with them as prior
 * entries.
 */
using Aldania.Agents.Conversations;
using Aldania.Agents.Models;
using Aldania.Agents.Protocols.ClaudeCode;

namespace Aldania.Agents.Tests.Cli;

[Collection("cli")]
public sealed class ClaudeConversationTests(CliHost cli)
{
    /// <summary>
    /// Sends a prompt asking for a Bash call and returns the pending approval. The doubled braces
    /// in the interpolated string become the literal braces of the JSON input.
    /// </summary>
    private static async Task<PendingApproval> AskAsync(IAgentConversation c, string command)
    {
        var ask = await c.AskAsync($"call Bash {{\"command\": \"{command}\"}}");
        Assert.Equal("Bash", ask.ToolCall.Name);
        return ask;
    }

    [Fact(Timeout = 180_000)]
    public async Task Claude_conversation_talks_asks_switches_interrupts_stops_and_resumes()
    {
        var work = cli.NewWork();
        var c = await cli.StartAsync(AgentModels.ClaudeCode.Default, work);
        string session;
        await using (c)
        {
            var seen = await c.SayAsync("hello there");
            Assert.Contains(seen, e => e is EntryAdded { Entry: { Role: AgentEntryRole.Assistant, Text: "Echo: hello there" } });
            Assert.Equal(AgentConversationStatus.Idle, c.Status);
            // After the first reply, usage must show input tokens, exactly one turn and a cost
            // above zero. The usage text is printed if this fails.
            Assert.True(c.Usage is { InputTokens: > 0, Turns: 1, CostUsd: > 0 }, c.Usage.ToString());
            Assert.Contains(c.Entries, e => e.Role == AgentEntryRole.User && e.Text == "hello there");
            session = c.SessionId;
            Assert.False(string.IsNullOrEmpty(session));

            var ask = await AskAsync(c, "touch allowed.txt; echo from-bash");
            await c.RespondToApprovalAsync(ask.RequestId, new ApprovalDecision(true));
            await c.TurnAsync();
            Assert.Contains(c.Entries, e => e is { Role: AgentEntryRole.Assistant, ApprovalStatus: AgentApprovalStatus.Approved } && e.ToolCallId == ask.ToolCall.CallId);
            // The tool's returned text is expected in the second-to-last entry, not the last. The
            // approved entry is matched to the call by its CallId.
            Assert.Equal("Tool Bash returned: from-bash", c.Entries[^2].Text);
            Assert.True(File.Exists(Path.Combine(work, "allowed.txt")));

            ask = await AskAsync(c, "touch denied.txt");
            await c.RespondToApprovalAsync(ask.RequestId, new ApprovalDecision(false, Message: "not on my watch"));
            await c.TurnAsync();
            Assert.Contains(c.Entries, e => e.ApprovalStatus == AgentApprovalStatus.Denied && e.ToolCallId == ask.ToolCall.CallId);
            Assert.Contains("not on my watch", c.Entries[^2].Text);
            Assert.False(File.Exists(Path.Combine(work, "denied.txt")));

            // A "status 400" prompt fails the turn: its last event is a StatusChanged whose error
            // contains "status 400 asked for". The next prompt shows an Errored conversation still
            // accepts input.
            Assert.Contains("status 400 asked for", Assert.IsType<StatusChanged>((await c.SayAsync("status 400"))[^1]).Error);
            Assert.Equal(AgentConversationStatus.Errored, c.Status);
            var q = await c.AskAsync("call AskUserQuestion {\"questions\": [{\"question\": \"Tea?\", \"header\": \"Drink\", \"multiSelect\": false, \"options\": [{\"label\": \"Yes\", \"description\": \"y\"}, {\"label\": \"No\", \"description\": \"n\"}]}]}");
            Assert.True(q.IsQuestion);
            // The question is answered by approving with edited input: the question's own input
            // plus an "answers" object that maps the question text to the chosen label.
            var answered = System.Text.Json.Nodes.JsonNode.Parse(q.Input.GetRawText())!;
            answered["answers"] = new System.Text.Json.Nodes.JsonObject { ["Tea?"] = "Yes" };
            await c.RespondToApprovalAsync(q.RequestId, new ApprovalDecision(true, System.Text.Json.JsonSerializer.SerializeToElement(answered)));
            await c.TurnAsync();
            Assert.Contains("\"Tea?\"=\"Yes\"", c.Entries[^2].Text);

            await c.SetPermissionModeAsync(AgentPermissionMode.AcceptEdits);
            await c.SetModelAsync(AgentModels.ClaudeCode.Sonnet5);
            var file = Path.Combine(work, "edit.txt");
            // In AcceptEdits mode the Write call runs without any ApprovalRequested event.
            seen = await c.SayAsync($"call Write {System.Text.Json.JsonSerializer.Serialize(new { file_path = file, content = "written" })}");
            Assert.DoesNotContain(seen, e => e is ApprovalRequested);
            Assert.Equal("written", File.ReadAllText(file));
            Assert.Equal((AgentPermissionMode.AcceptEdits, AgentModels.ClaudeCode.Sonnet5), (c.PermissionMode, c.Model));
            // The model switch is checked in the session transcript on disk under the fixture
            // home, where the new model id must appear.
            var transcript = ClaudeTranscriptReader.GetTranscriptPath(work, session, cli.Home);
            Assert.Contains("\"model\":\"claude-sonnet-5\"", File.ReadAllText(transcript));

            await c.SetPermissionModeAsync(AgentPermissionMode.Default);
            await c.SetModelAsync(AgentModels.ClaudeCode.Default);
            // tail -f keeps running until timeout ends it after 30 seconds, so the interrupt acts
            // on a live command. InterruptRunningAsync requires the turn to end Idle within 15
            // seconds.
            await c.InterruptRunningAsync(await AskAsync(c, "timeout 30 tail -f /dev/null"));
            await c.SayAsync("still here");
            Assert.Equal(AgentConversationStatus.Idle, c.Status);

            await c.StopEndsAsync();
        }

        // Resuming with the saved session id must keep that same id, and the new prompt must be
        // answered.
        var resumed = await cli.StartAsync(AgentModels.ClaudeCode.Default, work, resume: session);
        await using (resumed)
        {
            await resumed.SayAsync("back again");
            Assert.Equal((session, "Echo: back again"), (resumed.SessionId, resumed.Entries[^2].Text));
            // The resumed turn's input tokens must exceed the first conversation's average per
            // turn. For example, 600 input tokens over 6 turns sets the bar at 100.
            Assert.True(resumed.Usage.InputTokens > c.Usage.InputTokens / c.Usage.Turns, $"{resumed.Usage} {c.Usage}");
        }
        // After the resumed conversation is disposed, no process carrying its tag may remain.
        Assert.True(CliHost.NoneTagged(resumed.Id));
    }
}

[Collection("cli")]
public sealed class ClaudeTranscriptTests(CliHost cli)
{
    [Fact(Timeout = 120_000)]
    public async Task Resumed_claude_conversation_shows_the_transcript_entries()
    {
        var work = cli.NewWork();
        string session;
        PendingApproval ask;
        await using (var c = await cli.StartAsync(AgentModels.ClaudeCode.Default, work))
        {
            await c.SayAsync("first words");
            ask = await c.AskAsync("call Bash {\"command\": \"touch made.txt\"}");
            await c.RespondToApprovalAsync(ask.RequestId, new ApprovalDecision(true));
            await c.TurnAsync();
            session = c.SessionId;
        }

        var reader = new ClaudeTranscriptReader(cli.Get<Microsoft.Extensions.Logging.ILogger<ClaudeTranscriptReader>>(), cli.Home);
        // The finished session's transcript is read from disk and converted to entries, which
        // become the resumed conversation's PriorEntries.
        var prior = ClaudeCode.ClaudeTranscriptEntries.ToEntries(await reader.ReadAsync(work, session, 50));
        await using var resumed = await cli.StartAsync(AgentModels.ClaudeCode.Default, work, resume: session, prior: prior);
        // The resumed conversation must start with exactly the prior entries: the first prompt,
        // its echo, and the approved Bash call under its original CallId.
        Assert.Equal(prior, resumed.Entries);
        Assert.Equal(["first words", "Echo: first words"], resumed.Entries.Take(2).Select(e => e.Text));
        Assert.Contains(resumed.Entries, e => e.Role == AgentEntryRole.Assistant && e.Contents.OfType<Microsoft.Extensions.AI.FunctionCallContent>().Any(f => f.Name == "Bash" && f.CallId == ask.ToolCall.CallId));
        await resumed.SayAsync("and more");
        Assert.Equal((session, "Echo: and more"), (resumed.SessionId, resumed.Entries[^2].Text));
    }
}
