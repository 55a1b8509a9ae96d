/*
 * Covers one-shot requests. The first test checks a plain text answer with its usage counts, then
 * a tool call made with read-only tool access in a working directory. The second test sends typed
 * requests parsed into Person with guardrails applied. It checks fallback past a keyless provider
 * in a chain and the exhaustion error when no model in the chain works. It also checks that a
 * guardrail rejection fails the one-shot.
 */
using Aldania.Agents.Models;
using Aldania.Agents.OneShot;
using Microsoft.Extensions.DependencyInjection;

namespace Aldania.Agents.Tests.ChatModels;

[Collection("ChatModels")]
public sealed class OneShotTests(ChatModelFixture fx)
{
    public sealed record Person(string Name, int Age);
    /// <summary>
    /// The JSON in Ask is what the typed one-shot is expected to parse into Person("Ada", 36).
    /// </summary>
    const string Ask = """Who? {"name":"Ada","age":36}""";

    [Fact]
    public async Task Chat_client_one_shot_answers_text()
    {
        await using var sp = fx.Services();
        var oneShot = sp.GetRequiredService<ChatClientOneShot>();
        var result = await oneShot.RunAsync(Chat.Anthropic, new("hello"), default);
        Assert.Equal("Echo: hello", result.Text);
        Assert.Equal((1, 2L), (result.Usage.Turns, result.Usage.OutputTokens));
        using var dir = new TempDir();
        dir.File("n.txt", "noted");
        // The read_file path is relative to WorkingDirectory, and ReadOnly tool access is enough
        // for it to run and return the file's text.
        result = await oneShot.RunAsync(Chat.Local, new("""call read_file {"path":"n.txt"}""", WorkingDirectory: dir.Path, Tools: AgentToolAccess.ReadOnly), default);
        Assert.Matches("^Tool read_file returned: .*noted", result.Text);
    }

    [Fact]
    public async Task Typed_one_shot_over_a_chain_skips_the_keyless_model_and_applies_guardrails()
    {
        await using var sp = fx.Services(null, AgentModelProvider.Anthropic);
        var oneShot = sp.GetRequiredService<IAgentOneShot>();
        var chain = AgentModelChain.Of(Chat.Anthropic, Chat.Local);
        var result = await oneShot.RunAsync(chain, new AgentOneShotRequest<Person>(new(Ask), [Guardrail.Require<Person>(p => p.Age > 18, "must be adult")]));

        // Regenerations is 0 because Age 36 passes the Age > 18 guardrail on the first answer. The
        // only recorded attempt is the skipped Anthropic entry.
        Assert.Equal((Chat.Local, new Person("Ada", 36), 0), (result.Result.Model, result.Result.Value, result.Result.Regenerations));
        var skipped = Assert.Single(result.Attempts);
        Assert.Equal((Chat.Anthropic, AgentOneShotFailure.NotConfigured), (skipped.Model, skipped.Failure));

        // A chain whose only model is keyless throws AgentChainExhaustedException, with that
        // single NotConfigured attempt.
        var exhausted = await Assert.ThrowsAsync<AgentChainExhaustedException>(() => oneShot.RunAsync(AgentModelChain.Of(Chat.Anthropic), new AgentOneShotRequest("hi")));
        Assert.Equal(AgentOneShotFailure.NotConfigured, Assert.Single(exhausted.Attempts).Failure);
        // Age 36 fails the Age > 40 guardrail, so the one-shot fails as GuardrailRejected and the
        // guardrail's message appears in the exception text.
        var e = await Assert.ThrowsAsync<AgentOneShotException>(() => oneShot.RunAsync(Chat.OpenAI,
            new AgentOneShotRequest<Person>(new(Ask), [Guardrail.Require<Person>(p => p.Age > 40, "must be over 40")])));
        Assert.Equal(AgentOneShotFailure.GuardrailRejected, e.Failure);
        Assert.Contains("must be over 40", e.Message);
    }
}
