namespace Aldania.Agents.Protocols.ClaudeCode;

/// <summary>Who/what a <see cref="ClaudeTranscriptEntry"/> is from.</summary>
public enum ClaudeTranscriptRole
{
    /// <summary>A message the user typed or selected.</summary>
    User,

    /// <summary>Prose from the assistant (interleaved with tool calls).</summary>
    Assistant,

    /// <summary>An assistant tool call (Read/Bash/Edit/etc.), display-only here — never replayed.</summary>
    ToolUse,
}
