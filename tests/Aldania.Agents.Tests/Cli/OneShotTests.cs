using Aldania.Agents.Codex;
using Aldania.Agents.Models;
using Aldania.Agents.OneShot;

namespace Aldania.Agents.Tests.Cli;

[Collection("cli")]
public sealed class OneShotTests(CliHost cli)
{
    public sealed record Pair(string Name, int Count);

    [Theory(Timeout = 120_000)]
    [InlineData(AgentModelProvider.ClaudeCode)]
    [InlineData(AgentModelProvider.Codex)]
    public async Task One_shots_answer_text_and_typed(AgentModelProvider provider)
    {
        var model = AgentModels.DefaultFor(provider);
        var shot = cli.Get<IAgentOneShot>();
        var text = await shot.RunAsync(model, new AgentOneShotRequest("hello there", Environment: cli.Env));
        Assert.Equal(("Echo: hello there", model), (text.Text, text.Model));
        Assert.True(text.Usage.InputTokens > 0, text.Usage.ToString());

        var typed = await shot.RunAsync(model, new AgentOneShotRequest<Pair>(
            new AgentOneShotRequest("Answer with {\"name\": \"tea\", \"count\": 3}", Environment: cli.Env)));
        Assert.Equal((new Pair("tea", 3), 0), (typed.Value, typed.Regenerations));
    }

    [Fact(Timeout = 60_000)]
    public async Task Codex_model_discovery_lists_the_app_server_models()
    {
        var models = await cli.Get<ICodexModelDiscovery>().ListAsync();
        Assert.NotEmpty(models);
        Assert.Contains(models, m => m is { EffortLevels.Count: > 0, DefaultEffort: not null });
        Assert.All(models, m => Assert.Equal(AgentModelProvider.Codex, m.Provider));
    }
}
