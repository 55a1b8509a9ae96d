using System.Text;
using Aldania.Agents.Prompts;

namespace Aldania.Agents.ChatClients;

/// <summary>
/// The system prompt of a chat-loop coding-agent session (a model in a confined file
/// loop): the managed base the user's managed-prompt
/// editing governs, the environment block, project instructions straight from the working
/// folder, the memory file and any conversation appendix.
/// </summary>
internal static class ChatAgentPrompt
{
    /// <summary>Enough for any sane instructions file; a paste bomb must not stream megabytes
    /// through the turn.</summary>
    internal const int MaxInstructionBytes = 64 * 1024;

    /// <summary>The working folder's own guidance files, read after the configured instruction
    /// files.</summary>
    private static readonly string[] FolderFiles = ["AGENTS.md", "CLAUDE.md"];

    /// <summary>
    /// Compose the full system prompt. <paramref name="ct"/> bounds the managed-base load
    /// and the pinned-instruction reads — an editor save or a session dispose cancels the turn
    /// building a prompt, and the reads must not run to completion for a generation nobody is
    /// waiting for.
    /// </summary>
    public static async Task<string> BuildAsync(
        IPromptSource prompts,
        string workingDirectory,
        IReadOnlyList<string>? additionalDirectories,
        IReadOnlyList<string>? instructionFiles,
        string? memory,
        string? appendix,
        TimeProvider time,
        CancellationToken ct)
    {
        var builder = new StringBuilder(await prompts.GetAsync(EmbeddedPromptSource.CodingAgentBase, ct));

        builder.Append("\n\n## Environment\n\n");
        builder.Append("- Working directory: ").Append(workingDirectory).Append('\n');
        if (additionalDirectories is { Count: > 0 })
            builder.Append("- Additional directories: ")
                .Append(string.Join(", ", additionalDirectories)).Append('\n');
        builder.Append("- Platform: ").Append(Platform()).Append('\n');
        builder.Append("- Date: ").Append(time.GetLocalNow().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));

        // Instruction files are deduplicated by exact content using an ordinal comparison. If the
        // same text appears under two names, for example both AGENTS.md and CLAUDE.md, it is
        // written once, under the first path read.
        var seenInstructions = new HashSet<string>(StringComparer.Ordinal);
        var wroteInstructionsHeading = false;

        // The working folder's own files are read through the real root, and a resolved
        // target outside it is skipped — a symlinked AGENTS.md never reaches the model.
        // Configured instruction files are absolute paths and are read as given.
        var realRoot = Aldania.Agents.Workspace.FolderConfinement.RealRoot(workingDirectory);
        // Configured files come before the folder's own files. Configured entries that are blank
        // or not fully qualified are dropped, because a relative path would resolve against the
        // process directory rather than the project.
        foreach (var (file, workspaceRelative) in (instructionFiles ?? [])
                     .Where(file => !string.IsNullOrWhiteSpace(file)
                         && Path.IsPathFullyQualified(file!))
                     .Select(file => (file, false))
                     .Concat(FolderFiles.Select(name =>
                         (file: Path.Combine(workingDirectory, name), workspaceRelative: true))))
        {
            // A null path means the resolved target lies outside the real root, and that file is
            // skipped silently.
            var readPath = workspaceRelative
                ? Aldania.Agents.Workspace.FolderConfinement.RealPathWithin(realRoot, file)
                : file;
            var content = readPath is null ? null : await ReadAsync(readPath, ct);
            // Missing, unreadable or empty files are skipped, as is content already seen, so none
            // of these adds a heading.
            if (content is not { Length: > 0 } || !seenInstructions.Add(content))
                continue;

            // The Instructions heading is written only when at least one file contributes content.
            // With no files, the prompt has no empty section.
            if (!wroteInstructionsHeading)
            {
                builder.Append("\n\n## Instructions");
                wroteInstructionsHeading = true;
            }
            // The heading shows the path as given, not the resolved real path, so the model sees
            // the project-relative location.
            builder.Append("\n\n### ").Append(file).Append("\n\n").Append(content);
        }

        // Memory comes before the appendix. Both are trimmed, and whitespace-only values add
        // nothing.
        if (!string.IsNullOrWhiteSpace(memory))
            builder.Append("\n\n").Append(memory.Trim());

        if (!string.IsNullOrWhiteSpace(appendix))
            builder.Append("\n\n").Append(appendix.Trim());

        return builder.ToString();
    }

    private static string Platform()
        => OperatingSystem.IsMacOS() ? "macOS"
            : OperatingSystem.IsWindows() ? "Windows"
            : "Linux";

    private static async Task<string?> ReadAsync(string path, CancellationToken ct)
    {
        // read and decode a bounded head of the file through the shared reader
        var head = await Aldania.Agents.Workspace.Utf8Text.ReadHeadAsync(
            path, MaxInstructionBytes, ct);
        if (head is not var (text, truncated))
            return null;

        var content = text.Trim();
        // For example, with a 64 KB cap the note reads "Cut at 64 KB". This tells the model the
        // text is partial and that it should read the rest itself.
        return truncated
            ? $"{content}\n\n[Cut at {MaxInstructionBytes / 1024} KB; read the file for the rest.]"
            : content;
    }
}
