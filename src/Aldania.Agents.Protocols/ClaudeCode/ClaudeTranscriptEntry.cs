using System.Text.Json;

namespace Aldania.Agents.Protocols.ClaudeCode;

/// <summary>
/// One entry read back from Claude Code's on-disk session transcript
/// (<c>~/.claude/projects/&lt;encoded-cwd&gt;/&lt;sessionId&gt;.jsonl</c>).
/// Deliberately a flat, display-shaped record rather than a faithful copy
/// of the transcript schema: consumers only need to render a conversation's
/// history, and that schema is Claude Code's own, undocumented, and free to
/// change under us. A one-record entry can carry a user message, an
/// assistant's prose, or one of its tool calls; <paramref name="Role"/>
/// distinguishes them so a renderer doesn't have to re-derive that.
/// </summary>
public sealed record ClaudeTranscriptEntry(
    ClaudeTranscriptRole Role,
    DateTime Timestamp,
    string? Text,
    string? ToolName,
    string? ToolUseId,
    JsonElement? ToolInput);
