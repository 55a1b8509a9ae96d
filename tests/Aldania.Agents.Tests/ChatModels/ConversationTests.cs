/*
 * Runs conversations through IAgentConversationFactory against the shared model server for each
 * provider. The tests check event streams, entries, usage, interruption, stopping, and restoring
 * from saved entries. Each test creates its own temp folder and service provider, and turns are
 * driven through the Chat helpers, which read events until the status leaves Working.
 */
using Aldania.Agents.Conversations;
using Aldania.Agents.Models;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;

namespace Aldania.Agents.Tests.ChatModels;

[Collection("ChatModels")]
public sealed class ConversationTests(ChatModelFixture fx)
{
    public static TheoryData<string> Providers => ["OpenAI", "Anthropic", "Local"];
    /// <summary>
    /// Any name other than OpenAI or Anthropic maps to the local model.
    /// </summary>
    internal static AgentModel ModelOf(string p) => p switch { "OpenAI" => Chat.OpenAI, "Anthropic" => Chat.Anthropic, _ => Chat.Local };

    [Theory, MemberData(nameof(Providers))]
    public async Task Turn_streams_text_usage_and_turn_end_then_keeps_entries(string provider)
    {
        using var dir = new TempDir();
        await using var sp = fx.Services();
        await using var c = await sp.GetRequiredService<IAgentConversationFactory>()
            .StartAsync(new(ModelOf(provider), dir.Path, AgentPermissionMode.Default));
        var events = await c.SayAsync("hello there");

        // The last event of a turn is the StatusChanged that ended it, and it must be Idle.
        Assert.Equal(AgentConversationStatus.Idle, Assert.IsType<StatusChanged>(events[^1]).Status);
        Assert.Contains(events, e => e is EntryAdded { Entry.Role: AgentEntryRole.Assistant });
        var usage = Assert.IsType<UsageChanged>(events.Last(e => e is UsageChanged)).Usage;
        // Expects one turn and 3 output tokens for the reply checked below.
        Assert.Equal((1, 3), (usage.Turns, (int)usage.OutputTokens));
        Assert.True(usage.InputTokens > 2);
        Assert.Equal(["hello there", "Echo: hello there"], c.Entries.Select(e => e.Text));
        Assert.All(c.Entries, e => Assert.True(e.IsComplete));
    }

    [Fact]
    public async Task Interrupt_ends_the_running_turn_then_a_new_turn_runs_and_stop_ends_the_events()
    {
        using var dir = new TempDir();
        await using var sp = fx.Services();
        var c = await sp.GetRequiredService<IAgentConversationFactory>().StartAsync(new(Chat.Anthropic, dir.Path, AgentPermissionMode.Auto));
        // Auto permission lets the command run without asking; the sleep would keep the turn busy
        // for 30 seconds.
        await c.SendAsync("""call run_command {"command":"sleep 30"}""");
        await c.UntilAsync(e => e is ProcessStarted);
        var started = DateTime.UtcNow;
        await c.InterruptAsync();
        var events = await c.TurnAsync();
        // The turn must end well within the 30-second sleep, so the interrupt must have stopped
        // the command.
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(10));
        Assert.Equal(AgentConversationStatus.Idle, c.Status);

        await c.SayAsync("again");
        Assert.Equal("Echo: again", c.Entries[^1].Text);
        await c.StopAsync();
        // After StopAsync the event stream ends, and its last event is ConversationEnded.
        var rest = await c.Events.ReadAllAsync().ToListAsync();
        Assert.IsType<ConversationEnded>(rest[^1]);
        Assert.Equal(AgentConversationStatus.Ended, c.Status);
    }

    [Fact]
    public async Task Restored_conversation_continues_with_its_history()
    {
        using var dir = new TempDir();
        await using var sp = fx.Services();
        var factory = sp.GetRequiredService<IAgentConversationFactory>();
        // Starts a conversation in the same folder, optionally seeded with prior entries, says
        // each text, stops it and returns its input token count.
        async Task<(IAgentConversation, long)> TurnAsync(AgentModel model, IReadOnlyList<AgentEntry>? prior, params string[] texts)
        {
            var c = await factory.StartAsync(new(model, dir.Path, AgentPermissionMode.Auto, PriorEntries: prior));
            foreach (var text in texts) await c.SayAsync(text);
            await c.StopAsync();
            return (c, c.Usage.InputTokens);
        }
        var (first, _) = await TurnAsync(Chat.Local, null, """call write_file {"path":"a.txt","content":"x"}""", "first words");
        // Entries go through JSON and back before seeding the restored conversation.
        var prior = first.Entries.Select(e => AgentEntryJson.Deserialize(AgentEntryJson.Serialize(e))).ToList();
        var (_, fresh) = await TurnAsync(Chat.Anthropic, null, "next");
        // The same text is sent once without and once with the history, both to the Anthropic
        // model, although the history was made with the local model.
        var (restored, withHistory) = await TurnAsync(Chat.Anthropic, prior, "next");

        Assert.Equal([.. first.Entries.Select(e => e.Text), "next", "Echo: next"], restored.Entries.Select(e => e.Text));
        static int Words(string? s) => s?.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length ?? 0;
        // The extra input tokens from the history must equal the words of each prior entry's text
        // plus the words of its function results, the count this test treats as tokens.
        Assert.Equal(prior.Sum(e => Words(e.Text) + e.Contents.OfType<FunctionResultContent>().Sum(r => Words(r.Result?.ToString()))), withHistory - fresh);
    }
}
