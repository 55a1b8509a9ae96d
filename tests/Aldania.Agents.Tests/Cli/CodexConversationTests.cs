/*
 * Drives a Codex conversation through the cli fixture. It checks a streamed reply and its usage,
 * an error turn, and exec_command approvals granted and denied. It also steers with a new prompt
 * while an approved command runs, interrupts a running command, stops, and then resumes the same
 * thread.
 */
using Aldania.Agents.Conversations;
using Aldania.Agents.Models;

namespace Aldania.Agents.Tests.Cli;

[Collection("cli")]
public sealed class CodexConversationTests(CliHost cli)
{
    private static async Task<PendingApproval> AskAsync(IAgentConversation c, string command)
    {
        // The doubled braces in the interpolated string are literal JSON braces, and the
        // approval's Tool.Command must equal the command text sent.
        var ask = await c.AskAsync($"call exec_command {{\"cmd\": \"{command}\"}}");
        Assert.Equal(command, ask.Tool.Command);
        return ask;
    }

    [Fact(Timeout = 180_000)]
    public async Task Codex_conversation_talks_asks_steers_interrupts_stops_and_resumes()
    {
        var work = cli.NewWork();
        var c = await cli.StartAsync(AgentModels.Codex.Default, work);
        string thread;
        await using (c)
        {
            var seen = await c.SayAsync("hello there");
            // A partial EntryReplaced carrying "Echo: hello " shows the reply streamed before it
            // completed. The single assistant entry ends with the whole text and 3 output tokens.
            Assert.Contains(seen, e => e is EntryReplaced { Entry: { IsComplete: false, Text: "Echo: hello " } });
            Assert.Equal("Echo: hello there", c.Entries.Single(e => e.Role == AgentEntryRole.Assistant).Text);
            Assert.True(c.Usage is { InputTokens: > 0, OutputTokens: 3, Turns: 1 }, c.Usage.ToString());
            thread = c.SessionId;
            // A "status 400" prompt ends the turn Errored with that text in the error. The
            // following approval prompt shows the conversation still accepts input.
            Assert.Contains("status 400 asked for", Assert.IsType<StatusChanged>((await c.SayAsync("status 400"))[^1]).Error);
            Assert.Equal(AgentConversationStatus.Errored, c.Status);

            var ask = await AskAsync(c, "touch allowed.txt; echo from-shell");
            await c.RespondToApprovalAsync(ask.RequestId, new ApprovalDecision(true));
            await c.TurnAsync();
            Assert.True(File.Exists(Path.Combine(work, "allowed.txt")));
            Assert.StartsWith("Tool exec_command returned:", c.Entries[^2].Text);
            Assert.Contains("from-shell", c.Entries[^2].Text);

            ask = await AskAsync(c, "touch denied.txt");
            await c.RespondToApprovalAsync(ask.RequestId, new ApprovalDecision(false));
            await c.TurnAsync();
            Assert.False(File.Exists(Path.Combine(work, "denied.txt")));
            Assert.Contains(c.Entries, e => e.ApprovalStatus == AgentApprovalStatus.Denied && e.ToolCallId == ask.ToolCall.CallId);

            ask = await AskAsync(c, "sleep 3");
            await c.RespondToApprovalAsync(ask.RequestId, new ApprovalDecision(true));
            // "steered" is sent while the approved sleep 3 is still running. The turn must end
            // with the steered prompt's echo as the second-to-last entry.
            await c.SendAsync("steered");
            await c.TurnAsync();
            Assert.Equal(("Echo: steered", 4), (c.Entries[^2].Text, c.Usage.Turns));

            // sleep 30 outlasts the 15-second limit in InterruptRunningAsync, so the turn can only
            // end in time through the interrupt.
            await c.InterruptRunningAsync(await AskAsync(c, "sleep 30"));
            await c.SayAsync("still here");
            Assert.Equal("Echo: still here", c.Entries[^2].Text);

            await c.StopEndsAsync();
        }

        // Resuming with the saved thread id must keep that id as SessionId and answer the new
        // prompt.
        var resumed = await cli.StartAsync(AgentModels.Codex.Default, work, resume: thread);
        await using (resumed)
        {
            await resumed.SayAsync("back again");
            Assert.Equal((thread, "Echo: back again"), (resumed.SessionId, resumed.Entries[^2].Text));
        }
        Assert.True(CliHost.NoneTagged(resumed.Id));
    }
}
