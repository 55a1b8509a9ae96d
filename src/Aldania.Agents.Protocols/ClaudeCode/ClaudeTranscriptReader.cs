using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Aldania.Agents.Protocols.ClaudeCode;

/// <summary>
/// Reads a Claude Code session's on-disk transcript back into
/// <see cref="ClaudeTranscriptEntry"/> records so a UI can render a
/// conversation that already happened (e.g. a session restored by
/// <c>--resume</c>, before the user types anything new — there's no
/// <c>--print</c>-mode equivalent of an interactive session already holding
/// its own history in memory, so this is the only source of backfill).
///
/// Transcripts live at
/// <c>~/.claude/projects/&lt;encoded-cwd&gt;/&lt;sessionId&gt;.jsonl</c>, where
/// <c>encoded-cwd</c> is the session's working directory with every
/// non-alphanumeric character replaced by <c>-</c> — derived empirically from
/// this machine's <c>~/.claude/projects/</c> listing, not a documented Claude
/// Code guarantee. That scheme is lossy by construction (it discards the
/// <c>/</c> vs <c>\</c> vs <c>:</c> distinction entirely), so instead of
/// inverting the encoding this class normalises each recorded transcript's
/// own resolved <c>cwd</c> with <see cref="RealPath"/> and encodes *that* —
/// the same resolution the CLI used to create the file in the first place —
/// rather than trying to decode a directory name back into a path.
///
/// <para>The transcript format is undocumented and Claude Code's own to
/// change; rather than pretend otherwise with strict schema validation, this
/// reader reads only the handful of fields it actually needs (<c>type</c>,
/// <c>timestamp</c>, <c>message.content</c>), tolerates anything else
/// silently, and skips a malformed/unparseable line rather than failing the
/// whole read — matching the append-only, crash-truncates-a-line reality and
/// this repo's existing precedent (see
/// <see cref="Codex.CodexAppServer"/>'s inbound-parse handling).</para>
/// </summary>
public sealed partial class ClaudeTranscriptReader
{
    private readonly ILogger<ClaudeTranscriptReader> _logger;
    /// <summary>
    /// Used only by ReadAsync; the static path helpers take their own optional home directory.
    /// </summary>
    private readonly string _homeDirectory;

    /// <summary>The real user profile directory — use for production DI.</summary>
    public ClaudeTranscriptReader(ILogger<ClaudeTranscriptReader> logger)
        : this(logger, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))
    {
    }

    /// <summary>Constructor for testing with a fake home directory.</summary>
    public ClaudeTranscriptReader(ILogger<ClaudeTranscriptReader> logger, string homeDirectory)
    {
        _logger = logger;
        _homeDirectory = homeDirectory;
    }

    /// <summary>
    /// The directory Claude Code stores this working directory's session
    /// transcripts in: <c>~/.claude/projects/&lt;encoded-cwd&gt;/</c>, where
    /// <c>workingDirectory</c> is normalised with <see cref="RealPath"/>
    /// first (see the class remarks for why directly encoding the raw,
    /// possibly-unresolved path isn't reliable).
    /// </summary>
    public static string GetProjectDirectory(string workingDirectory, string? homeDirectory = null)
    {
        // A null home falls back to the real profile, even when called from a reader built with a
        // test home.
        var home = homeDirectory
            ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var resolved = RealPath.Resolve(workingDirectory);
        // Each non-alphanumeric character becomes its own dash, so "C:\src\my.app" gives
        // "C--src-my-app". Non-ASCII letters are replaced too.
        var encoded = NonAlphanumericRegex().Replace(resolved, "-");

        return Path.Combine(home, ".claude", "projects", encoded);
    }

    /// <summary>
    /// The full path of one session's transcript file.
    /// </summary>
    public static string GetTranscriptPath(string workingDirectory, string sessionId, string? homeDirectory = null)
        => Path.Combine(GetProjectDirectory(workingDirectory, homeDirectory), sessionId + ".jsonl");

    /// <summary>
    /// Reads up to <paramref name="maxEntries"/> of a session's most recent
    /// transcript entries, oldest first. Returns an empty list rather than
    /// throwing if the transcript genuinely doesn't exist (e.g. the session
    /// id was never actually started in production, or the on-disk encoding
    /// has drifted from what this code expects) or can't be read — a UI
    /// rendering backfill is strictly nicer-to-have data, and a missing
    /// transcript shouldn't fail whatever larger operation needed the
    /// session to start.
    /// </summary>
    public Task<IReadOnlyList<ClaudeTranscriptEntry>> ReadAsync(
        string workingDirectory,
        string sessionId,
        int maxEntries,
        CancellationToken ct = default)
        => ReadFileAsync(GetTranscriptPath(workingDirectory, sessionId, _homeDirectory), maxEntries, ct);

    /// <summary>
    /// Reads up to <paramref name="maxEntries"/> of the most recent entries
    /// from an explicit transcript file path — the seam
    /// <see cref="ClaudeSessionIndexReader"/> uses once it has the exact
    /// file path recorded for a session, sidestepping
    /// <c>Environment.CurrentDirectory</c>/the working-directory the CLI
    /// process was started with — neither needed once we have the actual
    /// path Claude Code itself uses to store the transcript (see
    /// <see cref="ClaudeSessionIndexReader"/> and
    /// <see cref="Aldania.Agents.Conversation.IClaudeSessionBrowser"/>,
    /// both added after the plain <see cref="ReadAsync"/> path turned out,
    /// empirically, to be able to find the wrong directory entirely).
    /// Returns an empty list if the file doesn't exist or can't be read,
    /// matching <see cref="ReadAsync"/>'s never-throws behaviour.
    /// </summary>
    public async Task<IReadOnlyList<ClaudeTranscriptEntry>> ReadFileAsync(
        string transcriptPath,
        int maxEntries,
        CancellationToken ct = default)
    {
        // A missing file returns an empty list without logging; only read failures are logged.
        if (!File.Exists(transcriptPath))
        {
            return Array.Empty<ClaudeTranscriptEntry>();
        }

        // Entries gathered before an I/O failure survive the catch below, so a partial read is
        // still returned.
        var entries = new List<ClaudeTranscriptEntry>();
        try
        {
            using var reader = new StreamReader(transcriptPath);
            // The whole file is read before trimming, because the tail can't be found without
            // counting entries.
            while (await reader.ReadLineAsync(ct) is { } line)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                try
                {
                    // Each line is parsed on its own, so one bad line never affects its
                    // neighbours. The document is disposed per line, which is why tool input is
                    // cloned below.
                    using var document = JsonDocument.Parse(line);
                    ParseLine(document.RootElement, entries);
                }
                catch (JsonException)
                {
                    // Crash-truncated tail or drift — skip this one line, keep going.
                }
                catch (InvalidOperationException)
                {
                    // e.g. JsonElement.ValueKind != Object on a literal `null` line.
                }
            }
        }
        catch (IOException ex)
        {
            _logger.LogWarning(ex, "Could not read the Claude transcript at {Path}", transcriptPath);
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogWarning(ex, "Could not read the Claude transcript at {Path}", transcriptPath);
        }

        // maxEntries counts entries, not lines, since one assistant line can yield several. With
        // 10 entries and maxEntries 3, indices 7 to 9 are kept. A maxEntries of 0 gives an empty
        // list.
        return entries.Count > maxEntries
            ? entries.GetRange(entries.Count - maxEntries, maxEntries)
            : entries;
    }

    // Wire shape matches Claude Code's own JSONL schema verbatim (this
    // repo's precedent: mirror the CLI's wire vocabulary exactly at the
    // boundary, translate to a friendlier domain model one layer up):
    //   {"type":"user","timestamp":"...","message":{"content":"..."}}          -- a typed prompt
    //   {"type":"assistant","timestamp":"...","message":{"content":[
    //       {"type":"text","text":"..."},
    //       {"type":"tool_use","id":"...","name":"Read","input":{...}}]}}
    // `message.content` is polymorphic (plain string for a user prompt,
    // array of content-blocks for an assistant response) — handled with an
    // explicit `JsonValueKind` branch rather than a generic
    // `JsonPolymorphicAttribute`, matching how
    // `ClaudeStreamMessage`/`ClaudeControlRequestBody` already handle their
    // own polymorphic surfaces in this layer.
    private static void ParseLine(JsonElement root, List<ClaudeTranscriptEntry> entries)
    {
        // Any line missing type, message or message.content is skipped silently.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("type", out var typeElement)
            || !root.TryGetProperty("message", out var message)
            || !message.TryGetProperty("content", out var content))
        {
            return; // Not a user/assistant message line (e.g. "summary", "system") — not rendered here.
        }

        // Timestamps are normalised to UTC. A non-string timestamp makes GetString throw
        // InvalidOperationException, which skips the whole line in the caller.
        var timestamp = root.TryGetProperty("timestamp", out var ts)
            && DateTimeOffset.TryParse(ts.GetString(), out var parsedTs)
            ? parsedTs.UtcDateTime
            : DateTime.UtcNow; // Defensive only — every real line in surveyed transcripts carries one.

        // A non-string type throws the same way, and the line is dropped. Types other than user
        // and assistant add nothing.
        switch (typeElement.GetString())
        {
            case "user":
                // A user line whose content holds no non-empty text block yields null and adds no
                // entry.
                var userText = ExtractText(content);
                if (!string.IsNullOrEmpty(userText))
                {
                    entries.Add(new ClaudeTranscriptEntry(ClaudeTranscriptRole.User, timestamp, userText, null, null, null));
                }
                break;
            case "assistant":
                // All text blocks are merged into one entry placed before the line's tool calls,
                // so their interleaving within the line is lost. All of them share the line's
                // timestamp.
                var assistantText = ExtractText(content);
                if (!string.IsNullOrEmpty(assistantText))
                {
                    entries.Add(new ClaudeTranscriptEntry(ClaudeTranscriptRole.Assistant, timestamp, assistantText, null, null, null));
                }
                if (content.ValueKind == JsonValueKind.Array)
                {
                    foreach (var block in content.EnumerateArray())
                    {
                        if (block.TryGetProperty("type", out var blockType)
                            && blockType.GetString() == "tool_use")
                        {
                            entries.Add(new ClaudeTranscriptEntry(
                                ClaudeTranscriptRole.ToolUse,
                                timestamp,
                                null,
                                block.TryGetProperty("name", out var name) ? name.GetString() : null,
                                block.TryGetProperty("id", out var id) ? id.GetString() : null,
                                block.TryGetProperty("input", out var input) ? input.Clone() : null));
                        }
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Returns null rather than an empty string for no text. A plain string content is returned
    /// as-is, even when empty.
    /// </summary>
    private static string? ExtractText(JsonElement content)
    {
        if (content.ValueKind == JsonValueKind.String)
        {
            return content.GetString();
        }
        if (content.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var parts = new List<string>();
        foreach (var block in content.EnumerateArray())
        {
            // Empty or missing text blocks are dropped, and the rest are joined with "\n", so
            // blocks "a" and "b" give "a\nb".
            if (block.TryGetProperty("type", out var type) && type.GetString() == "text"
                && block.TryGetProperty("text", out var text)
                && text.GetString() is { Length: > 0 } str)
            {
                parts.Add(str);
            }
        }
        return parts.Count > 0 ? string.Join("\n", parts) : null;
    }

    // Claude Code's project-dir naming scheme was observed empirically, not
    // documented: every non-alphanumeric character in the working directory
    // is replaced with '-' (e.g. "D:\foo\bar" -> "D--foo-bar").
    [GeneratedRegex(@"[^A-Za-z0-9]")]
    private static partial Regex NonAlphanumericRegex();
}
