/*
 * Turns an optional configured path into the command that starts the Codex CLI. A non-blank path
 * wins, trimmed, and off Windows the bare name is returned. On Windows each PATH folder is checked
 * in order, and the first match wins. The platform, PATH, file test and architecture are injected
 * through the internal constructor, so the search can run without the real machine.
 */
namespace Aldania.Agents.Protocols.Codex;

/// <summary>
/// Finds the <c>codex</c> command. Off Windows the bare name goes to the OS; on Windows codex.exe is looked up on
/// the PATH, and an npm <c>codex.cmd</c> (which CreateProcess cannot start) is replaced by the native binary beside it.
/// </summary>
internal sealed class CodexCliLocator
{
    private const string DefaultCliCommand = "codex";

    private readonly bool _isWindows;
    private readonly string? _pathVariable;
    private readonly Func<string, bool> _fileExists;
    private readonly bool _isArm64;

    public CodexCliLocator()
        : this(OperatingSystem.IsWindows(), Environment.GetEnvironmentVariable("PATH"), File.Exists,
            System.Runtime.InteropServices.RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.Arm64)
    {
    }

    /// <summary>
    /// These values are fixed at construction, so later PATH changes are not seen by this instance.
    /// </summary>
    internal CodexCliLocator(bool isWindows, string? pathVariable, Func<string, bool> fileExists, bool isArm64 = false)
    {
        _isWindows = isWindows;
        _pathVariable = pathVariable;
        _fileExists = fileExists;
        _isArm64 = isArm64;
    }

    /// <summary>
    /// The lookup runs synchronously, and the token is never read.
    /// </summary>
    public Task<CodexCliCommand> ResolveAsync(string? cliPath, CancellationToken ct) =>
        Task.FromResult(Resolve(cliPath));

    private CodexCliCommand Resolve(string? cliPath)
    {
        if (!string.IsNullOrWhiteSpace(cliPath))
        {
            return CodexCliCommand.Found(cliPath.Trim());
        }

        if (!_isWindows)
        {
            return CodexCliCommand.Found(DefaultCliCommand);
        }

        var native = _isArm64
            ? @"\node_modules\@openai\codex\node_modules\@openai\codex-win32-arm64\vendor\aarch64-pc-windows-msvc\bin\codex.exe"
            : @"\node_modules\@openai\codex\node_modules\@openai\codex-win32-x64\vendor\x86_64-pc-windows-msvc\bin\codex.exe";
        // This is the same binary path without the nested package folder, for installs where the
        // platform package sits beside the main one.
        var flat = native.Replace(@"\node_modules\@openai\codex\node_modules", @"\node_modules", StringComparison.Ordinal);
        foreach (var folder in (_pathVariable ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Trailing backslashes are trimmed so the join does not double them. For example,
            // "C:\tools\" gives "C:\tools\codex.exe".
            var directory = folder.TrimEnd('\\');
            if (_fileExists(directory + @"\codex.exe"))
            {
                return CodexCliCommand.Found(directory + @"\codex.exe");
            }

            // A folder holding codex.cmd with no native binary in either layout is skipped, and
            // the search moves on to the next folder.
            if (_fileExists(directory + @"\codex.cmd"))
            {
                foreach (var candidate in new[] { directory + native, directory + flat })
                {
                    if (_fileExists(candidate))
                    {
                        return CodexCliCommand.Found(candidate);
                    }
                }
            }
        }

        return CodexCliCommand.Missing("Looked for codex.exe on the PATH.");
    }
}
