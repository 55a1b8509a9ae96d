using System.Text.Json;

namespace Aldania.Agents.Conversations;

/// <summary>The consumer's answer to a proposed tool call.</summary>
/// <param name="Allow">Whether the call is allowed.</param>
/// <param name="UpdatedInput">A replacement input for the call.</param>
/// <param name="Message">Feedback the model reads when the call is denied (e.g. "stay within the repository").</param>
public sealed record ApprovalDecision(
    bool Allow,
    JsonElement? UpdatedInput = null,
    string? Message = null);
