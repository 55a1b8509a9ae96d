/*
 * Runs ProcessShellExecutor against real Linux processes and checks liveness through /proc. The
 * scripts start background sleeps and print their PIDs, so a test can check that stopping, or a
 * timeout, also ends children of the group leader. Other tests cover output ordering relative to
 * Exited, replay of output to handlers attached late, UTF-8 stdin and stdout, argument quoting,
 * environment and working directory, and a missing program.
 */
using System.ComponentModel;
using Aldania.Framework.Infrastructure.Shell;

namespace Aldania.Framework.Infrastructure.Tests.Shell;

public sealed class ProcessShellExecutorTests
{
    private readonly ProcessShellExecutor _executor = new();

    /// <summary>
    /// Runs the script under sh -c in its own process group, so stopping it can signal the whole
    /// group.
    /// </summary>
    private static ShellCommand Sh(string script) =>
        new() { Command = "sh", ArgumentList = ["-c", script], OwnProcessGroup = true };

    // Alive unless gone or a zombie (an orphan's reaper may be slow).
    private static bool Alive(int pid) =>
        File.Exists($"/proc/{pid}/stat") && File.ReadAllText($"/proc/{pid}/stat").Split(") ")[1][0] != 'Z';

    private static async Task WaitGone(int pid)
    {
        // Polls up to 100 times, 20 ms apart (about two seconds), and returns without failing. The
        // caller's assertion decides the outcome.
        for (var i = 0; i < 100 && Alive(pid); i++) await Task.Delay(20);
    }

    [Theory]
    [InlineData("sleep 30 >/dev/null & echo $!; wait", 0.5)] // leader running
    [InlineData("trap '' TERM; sleep 30 >/dev/null & echo $!; wait", 0.3)] // TERM ignored: KILL after grace
    [InlineData("sleep 30 >/dev/null & echo $!", 0.5)] // leader already gone, leftover child reaped
    public async Task Stop_ends_the_whole_group(string script, double grace)
    {
        // Each script prints the background child's PID as its first output line.
        await using var process = await _executor.StartProcessAsync(Sh(script));
        var firstLine = new TaskCompletionSource<string>();
        process.OutputReceived += line => firstLine.TrySetResult(line);
        var child = int.Parse(await firstLine.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        // In the case without "wait" the leader exits at once, so stopping must still reach the
        // orphaned child.
        if (!script.EndsWith("wait")) await process.WaitForExitAsync(default).WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(Alive(child));

        await process.StopAsync(TimeSpan.FromSeconds(grace), CancellationToken.None);
        await WaitGone(child);

        Assert.False(Alive(child));
        // A leader that was still running is killed, so its exit code is nonzero. This is not
        // checked when the leader had already exited by itself.
        Assert.True(await process.WaitForExitAsync(default).WaitAsync(TimeSpan.FromSeconds(5)) != 0 || !script.EndsWith("wait"));
        await process.StopAsync(TimeSpan.FromSeconds(1), CancellationToken.None); // idempotent, no throw
    }

    [Fact]
    public async Task Exited_comes_after_the_last_line_and_late_handlers_get_everything()
    {
        // 3000 stdout lines followed by one stderr line and exit code 3.
        await using var process = await _executor.StartProcessAsync(Sh("i=0; while [ $i -lt 3000 ]; do i=$((i+1)); echo line$i; done; echo done >&2; exit 3"));
        await Task.Delay(300); // handlers attach late
        var lines = new List<string>();
        var errors = new List<string>();
        var atExit = new TaskCompletionSource<(int, int, int)>();
        process.OutputReceived += lines.Add;
        process.ErrorReceived += errors.Add;
        // Exited records how many lines had arrived when it fired. The expected counts show that
        // all output, including lines sent before the handlers attached, is delivered before
        // Exited.
        process.Exited += code => atExit.TrySetResult((code, lines.Count, errors.Count));

        Assert.Equal((3, 3000, 1), await atExit.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("line3000", lines[^1]);
        Assert.True(process.HasExited);
    }

    [Fact]
    public async Task Stdin_and_stdout_are_utf8_without_bom()
    {
        // od -An -tx1 prints each input byte as hex, which exposes the exact encoding used on
        // stdin.
        await using var process = await _executor.StartProcessAsync(new ShellCommand { Command = "od", Arguments = "-An -tx1" });
        var output = new List<string>();
        process.OutputReceived += output.Add;
        await process.WriteInputAsync("é\n", CancellationToken.None);
        // Closing stdin sends EOF, so od finishes and exits.
        process.StandardInput.Close();

        await process.WaitForExitAsync(default).WaitAsync(TimeSpan.FromSeconds(5));
        // é becomes the two UTF-8 bytes c3 a9, followed by the newline. No BOM bytes come first.
        Assert.Equal("c3 a9 0a", string.Join(" ", output).Trim());
    }

    [Fact]
    public async Task Timeout_stops_the_group_and_throws_TimeoutException()
    {
        var pidFile = Path.GetTempFileName();
        try
        {
            // The child PID goes to a file because ExecuteAsync throws on timeout and returns no
            // output.
            var command = Sh($"sleep 30 >/dev/null & echo $! > {pidFile}; wait").WithTimeout(TimeSpan.FromMilliseconds(500));
            await Assert.ThrowsAsync<TimeoutException>(() => _executor.ExecuteAsync(command));
            var child = int.Parse(File.ReadAllText(pidFile).Trim());
            await WaitGone(child);
            Assert.False(Alive(child));
        }
        finally
        {
            File.Delete(pidFile);
        }
    }

    [Fact]
    public async Task Quoted_arguments_round_trip_through_a_child_process()
    {
        string[] values = ["plain", "a b", "", "say \"hi\"", @"C:\dir\", @"back\\""slash", "tab\tand é", "'single'", @"\\server\share x\"];
        // printf reuses the "[%s]" format for each argument, so every value arrives wrapped in
        // brackets. This shows the quoting survived, including the empty value and the trailing
        // backslashes.
        var arguments = string.Join(' ', new[] { "[%s]" }.Concat(values).Select(ShellQuoting.QuotePlatform));

        var result = await _executor.ExecuteAsync(new ShellCommand { Command = "printf" }.WithArguments(arguments).WithOwnProcessGroup());

        Assert.True(result.Success, result.StandardError);
        Assert.Equal(string.Concat(values.Select(v => $"[{v}]")), result.StandardOutput);
        // An empty argument is quoted as two double quotes, so it is passed rather than dropped.
        Assert.Equal("\"\"", ShellQuoting.QuotePlatform(""));
    }

    [Fact]
    public async Task Environment_and_working_directory_are_applied_and_a_missing_program_throws()
    {
        var result = await _executor.ExecuteAsync(Sh("echo \"$GREETING\"; pwd")
            .WithEnvironment(new Dictionary<string, string> { ["GREETING"] = "hello" })
            .WithWorkingDirectory("/tmp"));
        // The final newline printed by pwd is not part of StandardOutput.
        Assert.Equal("hello\n/tmp", result.StandardOutput);

        // Starting a program that does not exist fails with Win32Exception from the start call
        // itself.
        await Assert.ThrowsAsync<Win32Exception>(() => _executor.StartProcessAsync(new ShellCommand { Command = "no-such-program-aldania" }.WithOwnProcessGroup()));
    }
}
