namespace Aldania.Agents.Protocols.ClaudeCode;

/// <summary>The outcome of looking for Claude Code: either a command to run, or the reason there is not one.</summary>
/// <param name="Command">The command to hand to the shell executor, if one was found.</param>
/// <param name="Problem">When no command was found, what was being looked for and why it could not be used.</param>
internal sealed record ClaudeCliCommand(string? Command, string? Problem)
{
    /// <summary>A usable command was found; the command is set and the problem is not.</summary>
    public static ClaudeCliCommand Found(string command) => new(Command: command, Problem: null);

    /// <summary>No usable command was found; the problem says what was tried.</summary>
    public static ClaudeCliCommand Missing(string problem) => new(Command: null, Problem: problem);

    /// <summary>The resolved command. Only meaningful when there is no problem.</summary>
    public string Require() => Command ?? throw new InvalidOperationException(Problem);
}

/// <summary>
/// Finds Claude Code on the configured PATH and in the folder the native installer puts it in.
/// </summary>
/// <remarks>
/// <para>
/// The native installer places the binary at <c>%USERPROFILE%\.local\bin\claude.exe</c>.
/// </para>
/// <para>
/// A <c>claude.cmd</c> script installed by npm cannot be started directly; the real binary it wraps under <c>node_modules</c> is used instead when it is there.
/// </para>
/// </remarks>
internal sealed class ClaudeCliLocator
{
    private const string Executable = @"\claude.exe";
    private const string Script = @"\claude.cmd";
    private const string NativeInstallFolder = @"\.local\bin";
    private const string NpmPackageExecutable = @"\node_modules\@anthropic-ai\claude-code\bin\claude.exe";

    private readonly bool _isWindows;
    private readonly string? _pathVariable;
    private readonly string? _userProfile;
    private readonly Func<string, bool> _fileExists;

    public ClaudeCliLocator()
        : this(
            isWindows: OperatingSystem.IsWindows(),
            pathVariable: Environment.GetEnvironmentVariable("PATH"),
            userProfile: Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            fileExists: File.Exists)
    {
    }

    internal ClaudeCliLocator(
        bool isWindows,
        string? pathVariable,
        string? userProfile,
        Func<string, bool> fileExists)
    {
        _isWindows = isWindows;
        _pathVariable = pathVariable;
        _userProfile = userProfile;
        _fileExists = fileExists;
    }

    /// <summary>
    /// Resolves the command to launch. An explicit path that names a binary is used as written, so a caller can still point at exactly what it wants.
    /// </summary>
    public ClaudeCliCommand Resolve(string? cliPath)
    {
        var requested = string.IsNullOrWhiteSpace(cliPath) ? null : cliPath.Trim();

        // Off Windows, the command goes to the OS unchanged, since the script and install-folder
        // rules apply only to Windows.
        if (!_isWindows)
        {
            return ClaudeCliCommand.Found(requested ?? ClaudeCliArguments.DefaultCliCommand);
        }

        // Naming plain "claude", in any case, is treated like giving no path, so the full search
        // still runs.
        if (requested is null || requested.Equals(ClaudeCliArguments.DefaultCliCommand, StringComparison.OrdinalIgnoreCase))
        {
            return Locate();
        }

        if (!IsScript(requested))
        {
            return ClaudeCliCommand.Found(requested);
        }

        // The caller named a command script, which CreateProcess cannot start directly. An npm install keeps the real binary under node_modules beside it; use that rather than failing.
        return ExecutableBehind(requested) is { } executable
            ? ClaudeCliCommand.Found(executable)
            : ClaudeCliCommand.Missing(ScriptProblem(requested));
    }

    private ClaudeCliCommand Locate()
    {
        // A command script found on the PATH is kept as a fallback, not declared the answer: a native binary in the install folder is preferred over it.
        string? script = null;

        // PATH entries are searched in order and the first claude.exe wins. Empty and padded
        // entries are dropped, so ";;" or " C:\tools " never yields a bogus path.
        foreach (var folder in (_pathVariable ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // A trailing backslash is removed because the file constants begin with one; "C:\bin\"
            // and "C:\bin" both give "C:\bin\claude.exe".
            var directory = folder.TrimEnd('\\');

            if (_fileExists(directory + Executable))
            {
                return ClaudeCliCommand.Found(directory + Executable);
            }

            var found = directory + Script;
            if (!_fileExists(found))
            {
                continue;
            }

            // An npm script counts as a hit only when the binary it wraps is present under
            // node_modules beside it.
            if (ExecutableBehind(found) is { } executable)
            {
                return ClaudeCliCommand.Found(executable);
            }

            // Only the first script seen is remembered, so the problem message names the one
            // earliest on the PATH.
            script ??= found;
        }

        // Without a user profile there is no install folder to check, and the final message then
        // mentions only the PATH.
        var installFolder = string.IsNullOrWhiteSpace(_userProfile) ? null : _userProfile.TrimEnd('\\') + NativeInstallFolder;

        // The install folder is checked only after the whole PATH, so any claude.exe on the PATH
        // takes precedence over it.
        if (installFolder is not null && _fileExists(installFolder + Executable))
        {
            return ClaudeCliCommand.Found(installFolder + Executable);
        }

        // A script with no binary behind it is reported as the problem, which is more useful than
        // a plain "not found".
        if (script is not null)
        {
            return ClaudeCliCommand.Missing(ScriptProblem(script));
        }

        return ClaudeCliCommand.Missing(installFolder is null
            ? "Looked for claude.exe on the PATH."
            : $"Looked for claude.exe on the PATH and in {installFolder}.");
    }

    /// <summary>A command script installed by npm keeps the real binary under node_modules; returns null when that is not there.</summary>
    private string? ExecutableBehind(string script)
    {
        var index = script.LastIndexOf('\\');
        // When there is no backslash, or only a leading one, the script has no folder to look
        // beside, so no binary can be derived.
        if (index <= 0)
        {
            return null;
        }

        // For "C:\npm\claude.cmd" this gives
        // "C:\npm\node_modules\@anthropic-ai\claude-code\bin\claude.exe".
        var executable = script[..index] + NpmPackageExecutable;

        return _fileExists(executable) ? executable : null;
    }

    private static bool IsScript(string path) =>
        path.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) ||
        path.EndsWith(".bat", StringComparison.OrdinalIgnoreCase);

    private static string ScriptProblem(string script) =>
        $"{script} is a command script, and agents cannot be started through one. Install Claude Code with the native installer, or set the path to a claude.exe.";
}
