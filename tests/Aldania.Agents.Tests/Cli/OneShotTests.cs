/*
 * Runs one-shot requests against both CLI providers through the shared host and checks four kinds
 * of result: plain text with usage, a typed value parsed from JSON, a read-only tool call that
 * reads a file, and a provider error raised as an exception. A second test lists Codex models
 * through the app server.
 */
using Aldania.Agents.Codex;
using Aldania.Agents.Models;
using Aldania.Agents.OneShot;

namespace Aldania.Agents.Tests.Cli;

[Collection("cli")]
public sealed class OneShotTests(CliHost cli)
{
    public sealed record Pair(string Name, int Count);

    [Theory(Timeout = 120_000)]
    [InlineData(AgentModelProvider.ClaudeCode, "Read {\"file_path\": \"{0}/note.txt\"}")]
    [InlineData(AgentModelProvider.Codex, "exec_command {\"cmd\": \"cat {0}/note.txt\"}")]
    public async Task One_shots_answer_text_typed_with_read_only_tools_and_report_model_errors(AgentModelProvider provider, string call)
    {
        var model = AgentModels.DefaultFor(provider);
        var shot = cli.Get<IAgentOneShot>();
        var text = await shot.RunAsync(model, new AgentOneShotRequest("hello there", Environment: cli.Env));
        Assert.Equal(("Echo: hello there", model), (text.Text, text.Model));
        Assert.True(text.Usage.InputTokens > 0, text.Usage.ToString());

        // Regenerations of 0 means the reply parsed into Pair on the first try, with the
        // lower-case JSON names binding to Name and Count.
        var typed = await shot.RunAsync(model, new AgentOneShotRequest<Pair>(
            new AgentOneShotRequest("Answer with {\"name\": \"tea\", \"count\": 3}", Environment: cli.Env)));
        Assert.Equal((new Pair("tea", 3), 0), (typed.Value, typed.Regenerations));

        var work = cli.NewWork();
        File.WriteAllText(Path.Combine(work, "note.txt"), "kept-note");
        // The prompt names a tool call in each provider's own form; {0} becomes the working
        // directory, so the call reads the note.txt written just above.
        var read = await shot.RunAsync(model, new AgentOneShotRequest("call " + call.Replace("{0}", work), WorkingDirectory: work,
            Tools: AgentToolAccess.ReadOnly, Environment: cli.Env));
        Assert.Contains("kept-note", read.Text);

        var failed = await Assert.ThrowsAsync<AgentOneShotException>(() => shot.RunAsync(model, new AgentOneShotRequest("status 400", Environment: cli.Env)));
        Assert.Equal(AgentOneShotFailure.ProviderError, failed.Failure);
        Assert.Contains("status 400 asked for", failed.Message);
    }

    [Fact(Timeout = 60_000)]
    public async Task Codex_model_discovery_lists_the_app_server_models()
    {
        var models = await cli.Get<ICodexModelDiscovery>().ListAsync();
        Assert.NotEmpty(models);
        // Effort levels and a default effort are required on at least one model, not on every one.
        Assert.Contains(models, m => m is { EffortLevels.Count: > 0, DefaultEffort: not null });
        Assert.All(models, m => Assert.Equal(AgentModelProvider.Codex, m.Provider));
    }
}
