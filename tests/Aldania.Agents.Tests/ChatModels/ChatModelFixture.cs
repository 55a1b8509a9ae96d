/*
 * Shares one model server, started with the models local-a and local-b, across the ChatModels
 * tests, and points the Anthropic and OpenAI base URLs at it while they run. Services builds a
 * fresh provider per test. Its configuration gives each provider a test key unless listed in
 * noKey, uses the given local endpoint, and points both CLI paths at files that don't exist. The
 * Chat extensions read conversation events until a condition holds, so tests can drive a
 * conversation turn by turn.
 */
using Aldania.Agents.ChatClients;
using Aldania.Agents.Conversations;
using Aldania.Agents.Models;
using Aldania.Framework.Infrastructure.Shell;
using Microsoft.Extensions.DependencyInjection;
using ModelServer;

namespace Aldania.Agents.Tests.ChatModels;

// The base URLs are process-wide, so these tests run alone, after the parallel ones.
[CollectionDefinition("ChatModels", DisableParallelization = true)]
public sealed class ChatModelCollection : ICollectionFixture<ChatModelFixture>;

public sealed class ChatModelFixture : IAsyncLifetime
{
    private readonly Dictionary<string, string?> _saved = [];
    public ModelServerHost Server { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Server = await ModelServerHost.StartAsync(["--Models=local-a,local-b"]);
        // OPENAI_BASE_URL gets the v1 path while the Anthropic URL stays at the server root; old
        // values are saved for DisposeAsync.
        foreach (var (name, value) in new[] { ("ANTHROPIC_BASE_URL", ""), ("OPENAI_BASE_URL", "v1") })
        {
            _saved[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, Server.BaseAddress + value);
        }
    }

    public async Task DisposeAsync()
    {
        // Restores the variables before stopping the server, setting unset ones back to unset.
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        await Server.DisposeAsync();
    }

    /// <summary>
    /// Defaults the local endpoint to the server's v1 path.
    /// </summary>
    public ServiceProvider Services(Action<IServiceCollection>? more = null, params AgentModelProvider[] noKey)
        => Services(new Uri(Server.BaseAddress, "v1/"), more, noKey);

    public ServiceProvider Services(Uri local, Action<IServiceCollection>? more = null, params AgentModelProvider[] noKey)
    {
        var services = new ServiceCollection().AddLogging();
        services.AddSingleton<IShellExecutor, ProcessShellExecutor>();
        services.AddSingleton<IAgentProviderConfiguration>(new Config(local, noKey));
        // Extra registrations run before AddAldaniaAgents is called.
        more?.Invoke(services);
        return services.AddAldaniaAgents().BuildServiceProvider();
    }

    sealed class Config(Uri local, AgentModelProvider[] noKey) : IAgentProviderConfiguration
    {
        /// <summary>
        /// Providers listed in noKey get a null API key.
        /// </summary>
        public Task<string?> GetApiKeyAsync(AgentModelProvider p, CancellationToken ct = default) => Task.FromResult(noKey.Contains(p) ? null : "test-key");
        public Task<Uri> GetLocalEndpointAsync(CancellationToken ct = default) => Task.FromResult(local);
        public Task<string?> GetClaudeCliPathAsync(CancellationToken ct = default) => Task.FromResult<string?>("/nonexistent/claude");
        public Task<string?> GetCodexCliPathAsync(CancellationToken ct = default) => Task.FromResult<string?>("/nonexistent/codex");
    }
}

static class Chat
{
    public static readonly AgentModel OpenAI = AgentModels.OpenAI.Gpt6Luna, Anthropic = AgentModels.Anthropic.Haiku45,
        Local = AgentModels.Resolve(AgentModelProvider.Local, "local-a");

    /// <summary>Reads events until one matches; returns all read.</summary>
    public static async Task<List<AgentConversationEvent>> UntilAsync(this IAgentConversation c, Func<AgentConversationEvent, bool> stop, int seconds = 20)
    {
        var seen = new List<AgentConversationEvent>();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        // The timeout covers all reads together, and when it runs out ReadAsync throws rather than
        // returning what was seen.
        while (true)
        {
            var e = await c.Events.ReadAsync(cts.Token);
            seen.Add(e);
            if (stop(e)) return seen;
        }
    }

    /// <summary>
    /// A turn ends at the first StatusChanged to anything but Working, such as Idle or Ended.
    /// </summary>
    public static Task<List<AgentConversationEvent>> TurnAsync(this IAgentConversation c)
        => c.UntilAsync(e => e is StatusChanged { Status: not AgentConversationStatus.Working });

    public static async Task<List<AgentConversationEvent>> SayAsync(this IAgentConversation c, string text)
    {
        await c.SendAsync(text);
        return await c.TurnAsync();
    }
}
