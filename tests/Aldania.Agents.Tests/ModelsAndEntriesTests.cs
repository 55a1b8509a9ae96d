/*
 * Checks the model resolver against a fixed provider configuration and a local model discovery
 * that counts its calls. It then checks that agent entries serialize to one line of JSON and that
 * malformed JSON fails with a JsonException. Resolver builds a fresh service provider on each
 * call, so each resolution sees only the key and local models passed to it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Aldania.Agents.ChatClients;
using Aldania.Agents.Conversations;
using Aldania.Agents.Models;
using Aldania.Framework.Infrastructure.Shell;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;

namespace Aldania.Agents.Tests;

public class ModelsAndEntriesTests
{
    /// <summary>
    /// Only Anthropic gets a key, which is whatever the test passes; every other provider gets
    /// null, and both CLI paths name files that do not exist.
    /// </summary>
    sealed class Configuration(string? anthropicKey) : IAgentProviderConfiguration
    {
        public Task<string?> GetApiKeyAsync(AgentModelProvider provider, CancellationToken ct = default) =>
            Task.FromResult(provider == AgentModelProvider.Anthropic ? anthropicKey : null);
        public Task<Uri> GetLocalEndpointAsync(CancellationToken ct = default) => Task.FromResult(new Uri("http://127.0.0.1:1/v1/"));
        public Task<string?> GetClaudeCliPathAsync(CancellationToken ct = default) => Task.FromResult<string?>("/nonexistent/claude");
        public Task<string?> GetCodexCliPathAsync(CancellationToken ct = default) => Task.FromResult<string?>("/nonexistent/codex");
    }

    sealed class LocalModels(params string[] ids) : ILocalModelDiscovery
    {
        /// <summary>
        /// Counts ListAsync calls so a test can see how often the resolver asks for local models.
        /// </summary>
        public int Calls;
        public Task<IReadOnlyList<AgentModel>> ListAsync(CancellationToken ct = default)
        {
            Calls++;
            return Task.FromResult<IReadOnlyList<AgentModel>>([.. ids.Select(id => AgentModels.Resolve(AgentModelProvider.Local, id))]);
        }
    }

    static IAgentModelResolver Resolver(string? anthropicKey, LocalModels local)
    {
        var services = new ServiceCollection().AddLogging()
            .AddSingleton<IShellExecutor, ProcessShellExecutor>()
            .AddSingleton<IAgentProviderConfiguration>(new Configuration(anthropicKey))
            .AddSingleton<ILocalModelDiscovery>(local);
        return services.AddAldaniaAgents().BuildServiceProvider().GetRequiredService<IAgentModelResolver>();
    }

    static AgentModel Local(string id) => AgentModels.Resolve(AgentModelProvider.Local, id);

    [Fact]
    public async Task Resolver_picks_the_first_usable_model_and_says_why_the_others_were_skipped()
    {
        var local = new LocalModels("local-a", "local-b");
        // With no local models listed, both local entries are skipped with the same message, and
        // the Anthropic model is chosen because a key exists.
        var keyed = await Resolver("sk", new LocalModels()).ResolveAsync(AgentModelChain.Of(Local("a"), Local("b"), AgentModels.Anthropic.Haiku45));
        Assert.Equal(AgentModels.Anthropic.Haiku45, keyed.Model);
        Assert.Equal(["No local model server answered.", "No local model server answered."], keyed.Skipped.Select(s => s.Message));

        // A whitespace key counts as no key, and the listed local-a and local-b do not include z
        // or y, so all three entries are skipped and Model is null.
        var none = await Resolver(" ", local).ResolveAsync(AgentModelChain.Of(Local("z"), Local("y"), AgentModels.Anthropic.Opus55));
        Assert.Null(none.Model);
        Assert.Equal(3, none.Skipped.Count);
        // One call for two local entries shows the discovery result is reused within one
        // resolution.
        Assert.Equal(1, local.Calls);
        // An empty chain is rejected when it is built, not when it is resolved.
        Assert.Throws<ArgumentException>(() => AgentModelChain.Of());
    }

    [Fact]
    public void Entries_round_trip_as_one_compact_line()
    {
        var entry = new AgentEntry
        {
            Id = Guid.NewGuid(),
            Role = AgentEntryRole.Assistant,
            Contents = [new TextContent("hi"), new FunctionCallContent("c1", "read_file", new Dictionary<string, object?> { ["path"] = "a" }),
                new FunctionResultContent("c1", "done"), new UsageContent(new UsageDetails { InputTokenCount = 3 })],
            Timestamp = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero),
            IsComplete = false,
            ApprovalStatus = AgentApprovalStatus.Approved,
            ToolCallId = "c1",
        };
        var json = AgentEntryJson.Serialize(entry);
        // No newline in the JSON is what lets entries be kept one per line.
        Assert.DoesNotContain('\n', json);
        var back = AgentEntryJson.Deserialize(json);
        // Serializing the read-back entry gives identical text, so no field is lost or reshaped on
        // the round trip.
        Assert.Equal(json, AgentEntryJson.Serialize(back));
        Assert.Equal("hi", back.Text);
        Assert.Equal("read_file", back.Contents.OfType<FunctionCallContent>().Single().Name);
        Assert.Equal(3, back.Contents.OfType<UsageContent>().Single().Details.InputTokenCount);
    }

    [Theory]
    [InlineData("null")]
    [InlineData("{not json")]
    [InlineData("contents=null")]
    [InlineData("contents=[null]")]
    [InlineData("role=9")]
    [InlineData("approvalStatus=42")]
    public void Broken_entries_are_refused_as_json_errors(string change)
    {
        // Plain cases are used directly as the JSON text. A case with = starts from a valid
        // serialized entry and replaces one property: role=9, for example, sets role to the number
        // 9.
        var json = change;
        if (change.Contains('='))
        {
            var node = JsonNode.Parse(AgentEntryJson.Serialize(new AgentEntry { Id = Guid.NewGuid(), Role = AgentEntryRole.User, Contents = [new TextContent("x")] }))!;
            var (name, value) = (change.Split('=')[0], change.Split('=')[1]);
            node[name] = JsonNode.Parse(value);
            json = node.ToJsonString();
        }
        // ThrowsAny also accepts exceptions derived from JsonException.
        Assert.ThrowsAny<JsonException>(() => AgentEntryJson.Deserialize(json));
    }
}
