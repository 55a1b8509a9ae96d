/*
 * Checks local model discovery and how the model resolver walks a chain. Discovery must list the
 * two local models. The resolver must pick the first chain entry it can use and record a failure
 * kind and a non-empty message for each entry it skipped before that. The second test points at an
 * address whose server has been shut down. It expects empty discovery, a single skip and a
 * one-shot that fails as Unavailable.
 */
using Aldania.Agents.ChatClients;
using Aldania.Agents.Models;
using Aldania.Agents.OneShot;
using Microsoft.Extensions.DependencyInjection;

namespace Aldania.Agents.Tests.ChatModels;

[Collection("ChatModels")]
public sealed class ModelTests(ChatModelFixture fx)
{
    [Fact]
    public async Task Discovery_lists_local_models_and_the_resolver_picks_the_first_usable_one()
    {
        await using var sp = fx.Services(null, AgentModelProvider.Anthropic);
        Assert.Equal(["local-a", "local-b"], (await sp.GetRequiredService<ILocalModelDiscovery>().ListAsync()).Select(m => m.Id));

        var missing = AgentModels.Resolve(AgentModelProvider.Local, "local-z");
        // Walking this chain in order, ClaudeCode and Codex are Unavailable, Anthropic is
        // NotConfigured and local-z is Unavailable. local-b is usable, so resolution stops there,
        // OpenAI is never tried, and Skipped holds exactly four entries.
        var resolution = await sp.GetRequiredService<IAgentModelResolver>().ResolveAsync(AgentModelChain.Of(
            AgentModels.ClaudeCode.Default, AgentModels.Codex.Default, Chat.Anthropic, missing, AgentModels.Resolve(AgentModelProvider.Local, "local-b"), Chat.OpenAI));

        Assert.Equal("local-b", resolution.Model?.Id);
        Assert.Equal([AgentOneShotFailure.Unavailable, AgentOneShotFailure.Unavailable, AgentOneShotFailure.NotConfigured, AgentOneShotFailure.Unavailable],
            resolution.Skipped.Select(s => s.Failure));
        Assert.Equal("No API key is configured for Anthropic.", resolution.Skipped[2].Message);
        Assert.Equal("The local model server does not list local-z.", resolution.Skipped[3].Message);
        Assert.All(resolution.Skipped, s => Assert.False(string.IsNullOrWhiteSpace(s.Message)));
    }

    [Fact]
    public async Task Unreachable_local_server_lists_nothing_is_skipped_and_fails_one_shots_as_unavailable()
    {
        Uri gone;
        // The server is started only to get a real address and is disposed when the using
        // statement ends, so `gone` names an endpoint nothing answers on.
        await using (var s = await ModelServer.ModelServerHost.StartAsync()) gone = new Uri(s.BaseAddress, "v1/");
        await using var sp = fx.Services(gone);
        Assert.Empty(await sp.GetRequiredService<ILocalModelDiscovery>().ListAsync());
        var skip = Assert.Single((await sp.GetRequiredService<IAgentModelResolver>().ResolveAsync(AgentModelChain.Of(Chat.Local))).Skipped);
        Assert.Equal("No local model server answered.", skip.Message);
        var e = await Assert.ThrowsAsync<AgentOneShotException>(() => sp.GetRequiredService<ChatClientOneShot>().RunAsync(Chat.Local, new("hi"), default));
        Assert.Equal(AgentOneShotFailure.Unavailable, e.Failure);
    }
}
