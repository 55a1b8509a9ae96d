/*
 * Runs four separate Local conversations against one memory root. The first calls the remember
 * tool, the second sends a plain prompt, the third calls forget and the fourth sends the same
 * plain prompt again. The test checks that the memory file appears and then disappears on disk.
 * The plain prompt must also use at least 6 more input tokens while the memory exists, which shows
 * the saved memory was added to the prompt.
 */
using Aldania.Agents.Conversations;
using Aldania.Agents.Memory;
using Aldania.Framework.Infrastructure.Mcp;
using Microsoft.Extensions.DependencyInjection;

namespace Aldania.Agents.Tests.ChatModels;

[Collection("ChatModels")]
public sealed class MemoryTests(ChatModelFixture fx)
{
    [Fact]
    public async Task Remember_saves_the_next_prompt_recalls_it_and_forget_removes_it()
    {
        using var dir = new TempDir();
        using var root = new TempDir();
        await using var sp = fx.Services(s => s.AddSingleton(new AgentMemoryOptions(root.Path)).AddAgentMemoryTools());
        sp.UseAgentMemoryTools();
        // All four conversations get the same host tools, built from the MCP registry and invoker
        // resolved from this provider after UseAgentMemoryTools has run.
        var host = new AgentHostTools("aldania", new Uri("http://127.0.0.1:9/mcp"), sp.GetRequiredService<McpToolRegistry>(), sp.GetRequiredService<McpToolInvoker>());
        var file = Path.Combine(root.Path, "user", "green-tea.md");
        // Each call starts and disposes a fresh conversation in Auto mode with every memory scope,
        // so the recall check depends on the memory files rather than on conversation history.
        async Task<long> TurnAsync(string text)
        {
            await using var c = await sp.GetRequiredService<IAgentConversationFactory>().StartAsync(
                new(Chat.Local, dir.Path, AgentPermissionMode.Auto, HostTools: host, Memory: AgentMemoryScopes.All));
            await c.SayAsync(text);
            Assert.DoesNotContain("error", c.Entries[^1].Text, StringComparison.OrdinalIgnoreCase);
            return c.Usage.InputTokens;
        }

        await TurnAsync("""call remember {"scope":"user","name":"green-tea","description":"Drinks tea","content":"The person drinks green tea daily."}""");
        Assert.Contains("drinks green tea daily.", File.ReadAllText(file));
        var recalled = await TurnAsync("hi");
        await TurnAsync("""call forget {"scope":"user","name":"green-tea"}""");
        Assert.False(File.Exists(file));
        var after = await TurnAsync("hi");
        // For example, if the plain prompt used 140 input tokens with the memory present and 130
        // without it, the difference of 10 passes.
        Assert.True(recalled - after >= 6, $"{recalled} vs {after}");
    }
}
