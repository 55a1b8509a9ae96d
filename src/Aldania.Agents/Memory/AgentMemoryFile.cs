using Aldania.Agents.Workspace;

namespace Aldania.Agents.Memory;

/// <summary>
/// The on-disk format of a memory file, and the only place in the codebase that
/// reads or writes it. Each file is one Markdown document: a small metadata block
/// between two <c>---</c> fences and a body after it. The block is the same shape a
/// SKILL.md uses, so a memory can be read, edited, or copied as the skill it is.
/// <code>
/// ---
/// name: deployment-region
/// description: The cluster the API serves from, and who gets paged when it falls over.
/// ---
/// The central deployment region is us-east-1. On-call rotates weekly...
/// </code>
/// </summary>
internal static class AgentMemoryFile
{
    public const string Extension = ".md";

    public const int MaxNameLength = 64;
    public const int MaxDescriptionLength = 200;

    /// <summary>
    /// The read limit per file, separate from the body budget; when a file is longer, the reader
    /// reports it as cut.
    /// </summary>
    internal const int MaxReadBytes = 65536;

    private const string Fence = "---";

    /// <summary>
    /// Whether <paramref name="name"/> is something a memory may be called. A memory's
    /// name doubles as its file name, so it is restricted to lowercase letters, digits
    /// and single hyphens that neither start nor end it.
    /// </summary>
    public static bool IsValidName(string? name) =>
        name is { Length: > 0 and <= MaxNameLength } &&
        name[0] != '-' &&
        name[^1] != '-' &&
        !name.Contains("--", StringComparison.Ordinal) &&
        name.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');

    /// <summary>Renders a memory as it is written to disk.</summary>
    public static string Format(string name, string description, string content) =>
        $"{Fence}\nname: {name}\ndescription: {description}\n{Fence}\n{content}\n";

    /// <summary>
    /// Reads one memory file, or <c>null</c> when it is absent or cannot be read.
    /// A read fault (a lock, a permission) never propagates: it means this one file
    /// is unavailable right now, and the rest of the store should carry on without it.
    /// The body is capped to <paramref name="memoryBudgetBytes"/>, with a marker that
    /// points at the file itself.
    /// </summary>
    public static async Task<AgentMemory?> ReadAsync(
        string realFolder, string path, int memoryBudgetBytes, CancellationToken ct)
    {
        // Cancellation is rethrown, and IO and permission faults become null. Other exceptions
        // still propagate.
        try
        {
            var read = await AgentShellEnvironment.ReadTextIfExistsAsync(realFolder, path, null, MaxReadBytes, ct);
            if (read is not { } file)
                return null;

            var (text, cut) = file;
            // The name comes from the file name, not from the header, so a hand-edited name line
            // has no effect.
            var (description, content) = Parse(text);
            return new AgentMemory(
                Path.GetFileNameWithoutExtension(path),
                description,
                Cap(content, memoryBudgetBytes, cut),
                File.GetLastWriteTimeUtc(path));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Splits a file into its description and its body. The block is optional: a file
    /// without one is all body, so a memory saved by hand is never unreadable.
    /// </summary>
    internal static (string Description, string Content) Parse(string text)
    {
        // CRLF is normalised first, so fences and keys match on files saved on Windows too.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        // A header counts only when line 0 is a fence; if no closing fence follows, the whole text
        // is body, opening fence included.
        var closing = lines[0].TrimEnd() == Fence
            ? Array.FindIndex(lines, 1, line => line.TrimEnd() == Fence)
            : -1;

        if (closing < 0)
            return (string.Empty, string.Join('\n', lines).Trim());

        var description = string.Empty;
        foreach (var line in lines[1..closing])
        {
            var colon = line.IndexOf(':');
            // Only unindented "description" keys count. A line with no colon, or one starting with
            // it, is skipped. If the key repeats, the last one wins.
            if (colon <= 0 || char.IsWhiteSpace(line[0]) || line[..colon].Trim() != "description")
                continue;

            description = Unquote(line[(colon + 1)..].Trim());
        }

        return (description, string.Join('\n', lines[(closing + 1)..]).Trim());
    }

    /// <summary>
    /// Only one pair of surrounding double quotes is removed; a lone '"' does not match the pattern
    /// and is kept.
    /// </summary>
    private static string Unquote(string value) =>
        value is ['"', .. var inner, '"'] ? inner : value;

    private static string Cap(string body, int memoryBudgetBytes, bool fileWasCut)
    {
        var capped = Utf8Text.CutToBytes(body, memoryBudgetBytes);
        // Comparing lengths detects a cut; the original string is returned untouched when nothing
        // was dropped.
        return capped.Length == body.Length && !fileWasCut
            ? body
            : $"{capped.TrimEnd()}\n\n[Cut at {memoryBudgetBytes} bytes; the file holds more.]";
    }
}
