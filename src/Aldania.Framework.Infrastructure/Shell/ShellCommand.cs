namespace Aldania.Framework.Infrastructure.Shell;

/// <summary>What to run and how.</summary>
public sealed record ShellCommand
{
    public required string Command { get; init; }

    /// <summary>One pre-quoted argument string (see <see cref="ShellQuoting"/>).</summary>
    public string? Arguments { get; init; }

    /// <summary>Arguments passed verbatim; wins over <see cref="Arguments"/>.</summary>
    public IReadOnlyList<string>? ArgumentList { get; init; }

    public string? WorkingDirectory { get; init; }

    /// <summary>Laid over the inherited environment.</summary>
    public IReadOnlyDictionary<string, string>? EnvironmentVariables { get; init; }

    /// <summary>Runs the process in its own process group, so stopping it stops its descendants.</summary>
    public bool OwnProcessGroup { get; init; }

    /// <summary>Limit for <see cref="IShellExecutor.ExecuteAsync"/>.</summary>
    public TimeSpan? Timeout { get; init; }

    public ShellCommand WithArguments(string arguments) => this with { Arguments = arguments };

    public ShellCommand WithWorkingDirectory(string directory) => this with { WorkingDirectory = directory };

    public ShellCommand WithEnvironment(IReadOnlyDictionary<string, string> variables) => this with { EnvironmentVariables = variables };

    public ShellCommand WithTimeout(TimeSpan timeout) => this with { Timeout = timeout };

    public ShellCommand WithOwnProcessGroup() => this with { OwnProcessGroup = true };
}

/// <summary>The outcome of a run to exit.</summary>
public sealed record ShellResult(int ExitCode, string StandardOutput, string StandardError)
{
    public bool Success => ExitCode == 0;
}
