/*
 * Checks how a conversation reacts to model errors for each provider, and that a provider with no
 * API key cannot start. The theory prompts the model with "status N". For a retryable status it
 * expects a System entry announcing the retries, waits for the second attempt and then interrupts.
 * For a non-retryable status it expects the turn to end Errored. In both cases the same
 * conversation must still answer a later prompt.
 */
using Aldania.Agents.ChatClients;
using Aldania.Agents.Conversations;
using Aldania.Agents.Models;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;

namespace Aldania.Agents.Tests.ChatModels;

[Collection("ChatModels")]
public sealed class ErrorTests(ChatModelFixture fx)
{
    [Theory]
    [InlineData("Anthropic", 503, true)]
    [InlineData("Local", 429, true)]
    [InlineData("OpenAI", 400, false)]
    public async Task Model_error_is_retried_or_fails_the_turn_as_the_retry_policy_says(string provider, int status, bool retried)
    {
        using var dir = new TempDir();
        await using var sp = fx.Services();
        await using var c = await sp.GetRequiredService<IAgentConversationFactory>()
            .StartAsync(new(ConversationTests.ModelOf(provider), dir.Path, AgentPermissionMode.Default));
        await c.SendAsync($"status {status}");
        // Waits up to 30 seconds for the first System entry, which for a retried status is the
        // retry notice checked below.
        await c.UntilAsync(e => e is EntryAdded { Entry.Role: AgentEntryRole.System }, 30);
        if (retried)
        {
            Assert.Matches((status == 429 ? $"^Rate limited by {provider}" : $"^{provider} reported a server error") + @"\. Retrying in \d+ s \(retry 1 of 8\)\.$", c.Entries[^1].Text);
            Assert.Equal(AgentConversationStatus.Working, c.Status);
            // The retry notice is replaced in place rather than appended, so the second attempt
            // shows up as an EntryReplaced whose text contains "(retry 2 of 8)".
            await c.UntilAsync(e => e is EntryReplaced { Entry.Text: var t } && t.Contains("(retry 2 of 8)"), 30);
            await c.InterruptAsync();
            // TurnAsync reads events until the status becomes Idle, Errored or Ended; only then is
            // the last System entry checked for the stop message.
            await c.TurnAsync();
            Assert.EndsWith("Stopped retrying.", c.Entries.Last(e => e.Role == AgentEntryRole.System).Text);
        }
        else
        {
            Assert.IsType<ErrorContent>(Assert.Single(c.Entries[^1].Contents));
            // The last event of the failed turn must be the StatusChanged to Errored, and its
            // error text must carry the status number.
            var failed = Assert.IsType<StatusChanged>((await c.TurnAsync())[^1]);
            Assert.Equal(AgentConversationStatus.Errored, failed.Status);
            Assert.Contains($"{status}", failed.Error);
        }
        // Whether the turn was retried and stopped or failed outright, the conversation must still
        // give a normal reply afterwards.
        await c.SayAsync("hello");
        Assert.Equal("Echo: hello", c.Entries[^1].Text);
    }

    [Fact]
    public async Task Provider_without_key_fails_to_start()
    {
        using var dir = new TempDir();
        // The fixture is given OpenAI as its second argument, and starting an OpenAI conversation
        // must then throw with Provider set to OpenAI.
        await using var sp = fx.Services(null, AgentModelProvider.OpenAI);
        var e = await Assert.ThrowsAsync<AgentProviderNotConfiguredException>(() => sp.GetRequiredService<IAgentConversationFactory>()
            .StartAsync(new(Chat.OpenAI, dir.Path, AgentPermissionMode.Default)));
        Assert.Equal(AgentModelProvider.OpenAI, e.Provider);
    }
}
