/*
 * Exercises tool approval in chat-client conversations. In Default permission mode, write_file
 * waits for approval, and the test approves it, denies it with a message, and allows it always. In
 * Auto mode, run_command goes through the shell executor and its output reaches the model's
 * answer. The last test checks three things: approving with edited input, interrupting a call that
 * is waiting for approval, and that run_command never joins the always-allowed tools.
 */
using Aldania.Agents.ChatClients;
using Aldania.Agents.Conversations;
using Microsoft.Extensions.DependencyInjection;

namespace Aldania.Agents.Tests.ChatModels;

[Collection("ChatModels")]
public sealed class ToolTests(ChatModelFixture fx)
{
    /// <summary>
    /// Builds the prompt that makes the model call write_file with the given path and content "x".
    /// In the $$ raw string, single braces are literal JSON and {{path}} interpolates.
    /// </summary>
    static string Write(string path) => $$"""call write_file {"path":"{{path}}","content":"x"}""";

    [Theory, MemberData(nameof(ConversationTests.Providers), MemberType = typeof(ConversationTests))]
    public async Task Write_waits_for_approval_and_runs_or_not_as_decided(string provider)
    {
        using var dir = new TempDir();
        await using var sp = fx.Services();
        await using var c = (IChatClientConversation)await sp.GetRequiredService<IAgentConversationFactory>()
            .StartAsync(new(ConversationTests.ModelOf(provider), dir.Path, AgentPermissionMode.Default));

        await c.SayAsync(Write("a.txt"));
        Assert.Equal(AgentConversationStatus.WaitingForApproval, c.Status);
        Assert.Equal("write_file", c.PendingApproval!.ToolCall.Name);
        // Responding only releases the call; TurnAsync then waits for the turn to finish before
        // the file and the last entry are checked.
        await c.RespondToApprovalAsync(c.PendingApproval.RequestId, new(true));
        await c.TurnAsync();
        Assert.Equal("x", File.ReadAllText(Path.Combine(dir.Path, "a.txt")));
        Assert.StartsWith("Tool write_file returned:", c.Entries[^1].Text);

        await c.SayAsync(Write("b.txt"));
        // Denying with a message means b.txt is never written, and the message reaches the reply
        // text.
        await c.RespondToApprovalAsync(c.PendingApproval!.RequestId, new(false, Message: "not there"));
        await c.TurnAsync();
        Assert.False(File.Exists(Path.Combine(dir.Path, "b.txt")));
        Assert.Contains("not there", c.Entries[^1].Text);

        await c.SayAsync(Write("c.txt"));
        // Allowing always runs c.txt and lets the next write_file run without asking, so the d.txt
        // turn ends Idle with both files present.
        await c.AllowAlwaysAsync(c.PendingApproval!.RequestId);
        await c.TurnAsync();
        await c.SayAsync(Write("d.txt"));
        Assert.Equal(AgentConversationStatus.Idle, c.Status);
        Assert.True(File.Exists(Path.Combine(dir.Path, "c.txt")) && File.Exists(Path.Combine(dir.Path, "d.txt")));
        // The approval flow must not leave behind any assistant entry that has empty text and no
        // tool call.
        Assert.DoesNotContain(c.Entries, e => e.Role == AgentEntryRole.Assistant && e.ToolCallId is null && e.Text == "");
    }

    [Fact]
    public async Task Run_command_runs_through_the_shell_executor_and_its_output_reaches_the_model()
    {
        using var dir = new TempDir();
        await using var sp = fx.Services();
        await using var c = await sp.GetRequiredService<IAgentConversationFactory>()
            .StartAsync(new(Chat.OpenAI, dir.Path, AgentPermissionMode.Auto));
        // $((6*7)) is shell arithmetic, so "out-42" in the answer shows the command ran through a
        // shell. The pwd output must contain the working directory's name.
        var events = await c.SayAsync("""call run_command {"command":"echo out-$((6*7)); pwd"}""");

        Assert.Contains(events, e => e is ProcessStarted { Process.Role: AgentProcessRole.Command });
        Assert.Contains(events, e => e is ProcessExited { ExitCode: 0 });
        var answer = c.Entries[^1].Text;
        Assert.StartsWith("Tool run_command returned:", answer);
        Assert.Contains("out-42", answer);
        Assert.Contains(new DirectoryInfo(dir.Path).Name, answer);
    }

    [Fact]
    public async Task Edited_input_runs_interrupt_refuses_a_waiting_call_and_shell_is_never_allowed_always()
    {
        using var dir = new TempDir();
        await using var sp = fx.Services();
        await using var c = (IChatClientConversation)await sp.GetRequiredService<IAgentConversationFactory>()
            .StartAsync(new(Chat.OpenAI, dir.Path, AgentPermissionMode.Default));
        await c.SayAsync(Write("a.txt"));
        // The approval carries replacement input, so the call writes "edited" to e.txt and a.txt
        // is never created.
        await c.RespondToApprovalAsync(c.PendingApproval!.RequestId, new(true, System.Text.Json.JsonDocument.Parse("""{"path":"e.txt","content":"edited"}""").RootElement));
        await c.TurnAsync();
        Assert.Equal("edited", File.ReadAllText(Path.Combine(dir.Path, "e.txt")));
        Assert.False(File.Exists(Path.Combine(dir.Path, "a.txt")));

        await c.SayAsync(Write("b.txt"));
        // Interrupting while the call still waits for approval refuses it. The turn ends Idle with
        // nothing pending and b.txt unwritten.
        await c.InterruptAsync();
        await c.TurnAsync();
        Assert.Equal((AgentConversationStatus.Idle, null), (c.Status, c.PendingApproval));
        Assert.False(File.Exists(Path.Combine(dir.Path, "b.txt")));

        const string Run = """call run_command {"command":"echo hi"}""";
        await c.SayAsync(Run);
        // Even after AllowAlways, the next run_command asks again and AlwaysAllowedTools stays
        // empty.
        await c.AllowAlwaysAsync(c.PendingApproval!.RequestId);
        await c.TurnAsync();
        Assert.Contains("hi", c.Entries[^1].Text);
        await c.SayAsync(Run);
        Assert.Equal(AgentConversationStatus.WaitingForApproval, c.Status);
        Assert.Empty(c.AlwaysAllowedTools);
    }
}
