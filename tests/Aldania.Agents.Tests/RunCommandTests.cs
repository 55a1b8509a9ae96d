/*
 * Runs the workspace run_command tool through a real process shell in a temporary directory and
 * checks its output text. The checks cover the working directory, the agent tag variable, exit
 * code trailers, stderr, head-and-tail capping, and stopping the command's whole group on timeout.
 * A recording observer captures the process start and exit callbacks. The last test drives the
 * output capping type directly.
 */
using Aldania.Agents.Conversations;
using Aldania.Agents.Workspace;
using Aldania.Framework.Infrastructure.Shell;
using Microsoft.Extensions.AI;

namespace Aldania.Agents.Tests;

public sealed class RunCommandTests : IDisposable
{
    readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// Records each start with the process role and each exit with its code, in call order.
    /// </summary>
    sealed class Observer : IAgentProcessObserver
    {
        public List<string> Seen { get; } = [];
        public ValueTask ProcessStartedAsync(AgentProcess process, CancellationToken ct) { Seen.Add("start " + process.Role); return default; }
        public ValueTask ProcessExitedAsync(AgentProcess process, int? exitCode, CancellationToken ct) { Seen.Add("exit " + exitCode); return default; }
    }

    async Task<string> Run(string command, int? timeout = null, Observer? observer = null)
    {
        // A new tool set is built on each call, and a null timeout is passed through as the
        // argument value.
        var tool = AgentWorkspaceTools.Create(_dir.Path, shell: new ProcessShellExecutor(), processes: observer).Single(t => t.Name == "run_command");
        return (await tool.InvokeAsync(new AIFunctionArguments { ["command"] = command, ["timeoutSeconds"] = timeout }))?.ToString() ?? "";
    }

    [Fact]
    public async Task Runs_in_the_working_directory_with_the_tag_and_reports_exit()
    {
        var observer = new Observer();
        var output = await Run("pwd; test -n \"$ALDANIA_AGENT_TAG\" && echo tagged; exit 3", observer: observer);
        // pwd shows the tool runs in the full path of the directory, and the tagged line shows
        // ALDANIA_AGENT_TAG is set and not empty. The nonzero exit adds the Exit code trailer.
        Assert.Equal($"{new DirectoryInfo(_dir.Path).FullName}\ntagged\nExit code 3", output);
        Assert.Equal(["start Command", "exit 3"], observer.Seen);
        // Exit code 0 adds no trailer, and stderr text appears in the output.
        Assert.Equal("err\n", await Run("echo err >&2"));
        Assert.Equal("(no output)", await Run("true"));
        Assert.Equal("A command is required.", await Run(" "));
    }

    [Fact]
    public async Task Caps_output_keeping_head_and_tail()
    {
        // seq 1 20000 writes 108,894 characters, far over the cap, so the middle becomes a cut
        // marker while the first and last lines stay.
        var output = await Run("seq 1 20000");
        Assert.StartsWith("1\n2\n", output);
        Assert.EndsWith("19999\n20000\n", output);
        Assert.Matches(@"\n\[\d+ characters cut\]\n", output);
        Assert.InRange(output.Length, 29000, 30100);
    }

    [Fact]
    public async Task Stops_the_command_group_at_the_timeout()
    {
        var started = DateTime.UtcNow;
        // The background sleep writes its pid to bg.pid, so afterwards the test can check that the
        // timeout stopped it as well as the foreground sleep.
        var output = await Run("echo before; sleep 30 & echo $! > bg.pid; sleep 30", timeout: 1);
        Assert.Equal("before\nTimed out after 1 s and was stopped.", output);
        Assert.InRange(DateTime.UtcNow - started, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(8));
        var stat = $"/proc/{File.ReadAllText(Path.Combine(_dir.Path, "bg.pid")).Trim()}/stat";
        for (var i = 0; i < 50 && Alive(stat); i++) await Task.Delay(100);
        Assert.False(Alive(stat), "the background sleep outlived the command");
        // The third field of /proc/<pid>/stat is the process state; a zombie (Z) or a missing file
        // both mean the process is gone.
        static bool Alive(string stat) { try { return File.ReadAllText(stat).Split(' ')[2] != "Z"; } catch (IOException) { return false; } }
    }

    /// <summary>
    /// In the first case the lines with their newlines make 12 characters against a cap of 10, so
    /// aa and dd stay and bb and cc, 6 characters, are cut. In the cap-6 case the 9-character line
    /// cannot be kept whole at the head, so only gh survives. A trailer alone is printed when there
    /// are no lines, and (no output) only when there is neither.
    /// </summary>
    [Theory]
    [InlineData(10, new[] { "aa", "bb", "cc", "dd" }, null, "aa\n[6 characters cut]\ndd\n")]
    [InlineData(10, new[] { "a", "b" }, "Exit code 1", "a\nb\nExit code 1")]
    [InlineData(10, new string[0], "T", "T")]
    [InlineData(10, new string[0], null, "(no output)")]
    [InlineData(6, new[] { "abcdefgh" }, null, "[6 characters cut]\ngh\n")]
    [InlineData(8, new[] { "ab", "x", "cd", "ef" }, null, "ab\n[5 characters cut]\nef\n")]
    public void Capped_output_keeps_whole_head_lines_and_the_newest_tail(int cap, string[] lines, string? trailer, string expected)
    {
        var output = new CappedOutput(cap);
        foreach (var line in lines) output.Append(line);
        Assert.Equal(expected, output.ToText(trailer));
    }
}
