/*
 * Runs the claude and codex executables found under node_modules/.bin against an in-process model
 * server, inside a per-run folder that holds the HOME and CODEX_HOME the CLIs see. InitializeAsync
 * starts the server first because its address goes into both the codex config.toml and
 * ANTHROPIC_BASE_URL. It then swaps the listed environment variables in, saving their old values.
 * DisposeAsync disposes the service provider and the server, puts the old values back and deletes
 * the folder. Tests in the "cli" collection share one instance, and Until and Gone are static
 * helpers for reading protocol messages and checking process groups.
 */
using System.Threading.Channels;
using Aldania.Agents.Protocols.ClaudeCode;
using Aldania.Agents.Protocols.Codex;
using Aldania.Framework.Infrastructure.Shell;
using Microsoft.Extensions.DependencyInjection;
using ModelServer;

namespace Aldania.Agents.Protocols.Tests.Cli;

/// <summary>The real claude and codex from node_modules/.bin against the stand-in model server, with a throwaway HOME and CODEX_HOME.</summary>
public sealed class CliFixture : IAsyncLifetime
{
    /// <summary>
    /// Paired by index with the values array built in InitializeAsync, so both must list the same
    /// count in the same order.
    /// </summary>
    private static readonly string[] Variables = ["HOME", "CODEX_HOME", "ANTHROPIC_BASE_URL", "ANTHROPIC_API_KEY",
        "CLAUDE_CODE_DISABLE_NONESSENTIAL_TRAFFIC", "DISABLE_TELEMETRY", "CLAUDE_CODE_MAX_RETRIES"];
    /// <summary>
    /// Holds the values the variables had before the fixture changed them, or null when unset;
    /// setting null back later removes the variable again.
    /// </summary>
    private readonly Dictionary<string, string?> _saved = [];
    private ModelServerHost _server = null!;
    private string _root = null!;

    public ServiceProvider Services { get; private set; } = null!;
    public string Claude { get; private set; } = null!;
    public string Codex { get; private set; } = null!;
    public string Home => Path.Combine(_root, "home");

    public async Task InitializeAsync()
    {
        var bin = StandInCli.BinDirectory();
        Claude = Path.Combine(bin, "claude");
        Codex = Path.Combine(bin, "codex");
        _server = await ModelServerHost.StartAsync();
        // The trailing slash is trimmed so that the config's {origin}/v1 and the Anthropic base
        // URL don't get a doubled slash.
        var origin = _server.BaseAddress.ToString().TrimEnd('/');
        // Not under /tmp: codex warns about helper binaries there.
        _root = Path.Combine(AppContext.BaseDirectory, "cli-" + Guid.NewGuid().ToString("N")[..8]);
        StandInCli.WriteCodexHome(Path.Combine(_root, "codex"), origin);
        Directory.CreateDirectory(Home);
        // Index for index: HOME, CODEX_HOME, the server origin for ANTHROPIC_BASE_URL, the API
        // key, then "1" for each of the three remaining switches.
        string[] values = [Home, Path.Combine(_root, "codex"), origin, "standin", "1", "1", "1"];
        for (var i = 0; i < Variables.Length; i++)
        {
            _saved[Variables[i]] = Environment.GetEnvironmentVariable(Variables[i]);
            Environment.SetEnvironmentVariable(Variables[i], values[i]);
        }

        Services = new ServiceCollection().AddLogging()
            .AddSingleton<IShellExecutor, ProcessShellExecutor>()
            .AddClaudeCodeProtocol().AddCodexProtocol()
            .BuildServiceProvider();
    }

    /// <summary>
    /// Each call makes a new folder under the run folder with an eight-hex-digit suffix, so tests
    /// don't share files, and DisposeAsync removes it with the rest.
    /// </summary>
    public string NewWorkDirectory() => Directory.CreateDirectory(Path.Combine(_root, "work-" + Guid.NewGuid().ToString("N")[..8])).FullName;

    public async Task DisposeAsync()
    {
        // Services go before the server, and the folder is deleted last, after the environment is
        // restored.
        await Services.DisposeAsync();
        await _server.DisposeAsync();
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(_root, true);
    }

    /// <summary>Reads until a T that matches; returns everything read, the T last.</summary>
    public static async Task<(List<TM> Seen, T Hit)> Until<TM, T>(ChannelReader<TM> reader, Func<T, bool>? match = null, int seconds = 60) where T : TM
    {
        var seen = new List<TM>();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        try
        {
            // The loop ends without a hit either when the channel completes or when the timeout
            // cancels the read; both fall through to the throw, which lists every message seen.
            await foreach (var message in reader.ReadAllAsync(cts.Token))
            {
                seen.Add(message);
                // A null match accepts the first message of type T.
                if (message is T hit && (match?.Invoke(hit) ?? true)) return (seen, hit);
            }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
        }

        throw new Xunit.Sdk.XunitException($"No {typeof(T).Name} came: {string.Join("\n", seen)}");
    }

    /// <summary>True when no process of the group led by pid is left (the CLIs run in their own group).</summary>
    public static bool Gone(int pid) => !Directory.GetDirectories("/proc").Where(d => char.IsAsciiDigit(Path.GetFileName(d)[0])).Any(d =>
    {
        // In /proc/<pid>/stat the command name sits in parentheses and may contain spaces, so only
        // the text after the last ')' is split. For " S 1 456 456 ..." the parts are "", "S", "1",
        // "456", making index 3 the process group id. A process that exits mid-scan throws
        // IOException and counts as not in the group.
        try { return File.ReadAllText(Path.Combine(d, "stat")).Split(')')[^1].Split(' ')[3] == pid.ToString(); }
        catch (IOException) { return false; }
    });
}

/// <summary>
/// Binds the "cli" collection to one shared CliFixture.
/// </summary>
[CollectionDefinition("cli")]
public sealed class CliCollection : ICollectionFixture<CliFixture>;
