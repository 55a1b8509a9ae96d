/*
 * Provides the shared fixture for the "cli" test collection. InitializeAsync starts a model server
 * and builds the environment handed to every conversation. It also sets CODEX_HOME for the whole
 * process and builds a service provider with the agents services, a process shell executor and
 * memory under a fresh root directory. As provider configuration, the fixture returns no API keys
 * and no local endpoint, plus the claude and codex paths in Bin. Conv holds extension helpers that
 * read conversation events until a condition holds, and the test classes build their turns,
 * approvals, interrupts and stops on top of them. DisposeAsync restores CODEX_HOME and deletes the
 * root.
 */
using Aldania.Agents.ChatClients;
using Aldania.Agents.Conversations;
using Aldania.Agents.Memory;
using Aldania.Agents.Models;
using Aldania.Framework.Infrastructure.Shell;
using Microsoft.Extensions.DependencyInjection;
using Aldania.Agents.Protocols.Tests.Cli;
using ModelServer;

namespace Aldania.Agents.Tests.Cli;

/// <summary>
/// Every class marked [Collection("cli")] shares one CliHost, and xUnit runs the tests of one
/// collection one at a time, so within it the process-wide CODEX_HOME is not set by two tests at
/// once.
/// </summary>
[CollectionDefinition("cli")]
public sealed class CliCollection : ICollectionFixture<CliHost>;

/// <summary>The real claude and codex from node_modules/.bin against the stand-in model server; claude's settings go
/// through the options' Environment, codex's CODEX_HOME (read by model discovery too) is set for the process.</summary>
public sealed class CliHost : IAsyncLifetime, IAgentProviderConfiguration
{
    private ModelServerHost _server = null!;
    private string? _savedCodexHome;
    /// <summary>
    /// Each fixture gets its own root under the test output folder, named "cli-" plus the first 8
    /// hex characters of a new GUID.
    /// </summary>
    public string Root { get; } = Path.Combine(AppContext.BaseDirectory, "cli-" + Guid.NewGuid().ToString("N")[..8]);
    public string Home => Path.Combine(Root, "home");
    public string CodexHome => Path.Combine(Root, "codex");
    public string Bin { get; private set; } = null!;
    public ServiceProvider Services { get; private set; } = null!;
    public IReadOnlyDictionary<string, string> Env { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Bin = StandInCli.BinDirectory();
        _server = await ModelServerHost.StartAsync();
        // The trailing slash is trimmed so the origin can be written into the codex home and used
        // as the Anthropic base URL.
        var origin = _server.BaseAddress.ToString().TrimEnd('/');
        Directory.CreateDirectory(Home);
        StandInCli.WriteCodexHome(CodexHome, origin);
        // StartAsync passes this dictionary to conversations as
        // AgentConversationOptions.Environment. It points HOME and CODEX_HOME at the fixture
        // folders and the Anthropic base URL at the server, and caps the CLI's retries at 1.
        Env = new Dictionary<string, string>
        {
            ["HOME"] = Home, ["CODEX_HOME"] = CodexHome, ["ANTHROPIC_BASE_URL"] = origin, ["ANTHROPIC_API_KEY"] = "standin",
            ["CLAUDE_CODE_DISABLE_NONESSENTIAL_TRAFFIC"] = "1", ["DISABLE_TELEMETRY"] = "1", ["CLAUDE_CODE_MAX_RETRIES"] = "1",
        };
        // The previous value is saved so DisposeAsync can put it back; setting it back to null
        // removes the variable when it was unset before.
        _savedCodexHome = Environment.GetEnvironmentVariable("CODEX_HOME");
        Environment.SetEnvironmentVariable("CODEX_HOME", CodexHome);
        Services = new ServiceCollection().AddLogging()
            .AddSingleton<IAgentProviderConfiguration>(this)
            .AddSingleton<IShellExecutor, ProcessShellExecutor>()
            .AddSingleton(new AgentMemoryOptions(Path.Combine(Root, "memory")))
            .AddAldaniaAgents().BuildServiceProvider();
    }

    public async Task DisposeAsync()
    {
        // The service provider is disposed before the server it talks to, and the whole root is
        // deleted last, recursively.
        await Services.DisposeAsync();
        await _server.DisposeAsync();
        Environment.SetEnvironmentVariable("CODEX_HOME", _savedCodexHome);
        Directory.Delete(Root, true);
    }

    /// <summary>
    /// Each call creates a new working directory under the root, named "w" plus 8 hex characters,
    /// and returns its full path.
    /// </summary>
    public string NewWork() => Directory.CreateDirectory(Path.Combine(Root, "w" + Guid.NewGuid().ToString("N")[..8])).FullName;

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// Every conversation starts in Default permission mode with the fixture environment. resume
    /// and prior map to ResumeSessionId and PriorEntries, and memory defaults to no scopes.
    /// </summary>
    public Task<IAgentConversation> StartAsync(AgentModel model, string work, string? resume = null, IReadOnlyList<AgentEntry>? prior = null,
        AgentMemoryScopes memory = AgentMemoryScopes.None, IReadOnlyList<Aldania.Agents.Mcp.AgentMcpServer>? mcp = null) =>
        Get<IAgentConversationFactory>().StartAsync(new AgentConversationOptions(model, work, AgentPermissionMode.Default,
            PriorEntries: prior, ResumeSessionId: resume, Memory: memory, Environment: Env, McpServers: mcp));

    /// <summary>True when no process is left whose environment carries this conversation's tag.</summary>
    public static bool NoneTagged(Guid id) => !Directory.GetDirectories("/proc").Any(d =>
    {
        // Relies on Linux /proc: any directory whose environ can't be read, including non-process
        // entries and processes that have exited, counts as untagged.
        try { return File.ReadAllText(Path.Combine(d, "environ")).Contains(AgentProcessTag.Of(id)); }
        catch (Exception) { return false; }
    });

    /// <summary>
    /// No API key is returned for any provider, and asking for the local endpoint throws
    /// AgentProviderNotConfiguredException for Local.
    /// </summary>
    Task<string?> IAgentProviderConfiguration.GetApiKeyAsync(AgentModelProvider provider, CancellationToken ct) => Task.FromResult<string?>(null);
    Task<Uri> IAgentProviderConfiguration.GetLocalEndpointAsync(CancellationToken ct) => throw new AgentProviderNotConfiguredException(AgentModelProvider.Local);
    /// <summary>
    /// The CLI paths point at the claude and codex executables in Bin.
    /// </summary>
    Task<string?> IAgentProviderConfiguration.GetClaudeCliPathAsync(CancellationToken ct) => Task.FromResult<string?>(Path.Combine(Bin, "claude"));
    Task<string?> IAgentProviderConfiguration.GetCodexCliPathAsync(CancellationToken ct) => Task.FromResult<string?>(Path.Combine(Bin, "codex"));
}

static class Conv
{
    /// <summary>Reads events until one matches; returns all read, the match last.</summary>
    public static async Task<List<AgentConversationEvent>> UntilAsync(this IAgentConversation c, Func<AgentConversationEvent, bool> stop, int seconds = 60)
    {
        // One timeout covers all the reads, so `seconds` bounds the whole wait rather than each
        // event. On timeout, a read failure or an exception from `stop`, it throws an
        // XunitException that lists every event seen so far.
        var seen = new List<AgentConversationEvent>();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        try { while (true) { seen.Add(await c.Events.ReadAsync(cts.Token)); if (stop(seen[^1])) return seen; } }
        catch (Exception e) { throw new Xunit.Sdk.XunitException($"{e.GetType().Name} after: {string.Join("\n", seen)}"); }
    }

    /// <summary>
    /// A turn counts as finished at the first StatusChanged to Idle, Errored or Ended. The returned
    /// list holds all events of the turn, with that status last.
    /// </summary>
    public static Task<List<AgentConversationEvent>> TurnAsync(this IAgentConversation c) =>
        c.UntilAsync(e => e is StatusChanged { Status: AgentConversationStatus.Idle or AgentConversationStatus.Errored or AgentConversationStatus.Ended });

    public static async Task<List<AgentConversationEvent>> SayAsync(this IAgentConversation c, string text)
    {
        await c.SendAsync(text);
        return await c.TurnAsync();
    }

    public static async Task<PendingApproval> AskAsync(this IAgentConversation c, string text)
    {
        await c.SendAsync(text);
        // Waits for the ApprovalRequested event, returns its approval, and requires the
        // conversation to be WaitingForApproval at that point.
        var ask = ((ApprovalRequested)(await c.UntilAsync(e => e is ApprovalRequested))[^1]).Approval;
        Assert.Equal(AgentConversationStatus.WaitingForApproval, c.Status);
        return ask;
    }

    /// <summary>Allows the asked command, interrupts it a second later and checks the turn ends Idle soon.</summary>
    public static async Task InterruptRunningAsync(this IAgentConversation c, PendingApproval ask)
    {
        await c.RespondToApprovalAsync(ask.RequestId, new ApprovalDecision(true));
        // The one-second pause lets the approved command start before the interrupt. The 15-second
        // limit is measured from the interrupt to the end of the turn.
        await Task.Delay(1000);
        var started = DateTime.UtcNow;
        await c.InterruptAsync();
        await c.TurnAsync();
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(15));
        Assert.Equal(AgentConversationStatus.Idle, c.Status);
    }

    public static async Task StopEndsAsync(this IAgentConversation c)
    {
        await c.StopAsync();
        // The ConversationEnded event must report Stopped, the status must be Ended, and no
        // process tagged with the conversation id may remain.
        Assert.True(((ConversationEnded)(await c.UntilAsync(e => e is ConversationEnded))[^1]).Stopped);
        Assert.Equal(AgentConversationStatus.Ended, c.Status);
        Assert.True(CliHost.NoneTagged(c.Id));
    }
}
