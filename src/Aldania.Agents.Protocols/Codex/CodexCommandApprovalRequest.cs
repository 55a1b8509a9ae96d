namespace Aldania.Agents.Protocols.Codex;

/// <summary>
/// The `item/commandExecution/requestApproval` request, with its params surfaced as typed fields.
/// </summary>
public sealed record CodexCommandApprovalRequest(
    CodexRequestId Id,
    string? ThreadId,
    string? TurnId,
    string? ItemId,
    string? ApprovalId,
    string? Command,
    string? Cwd,
    string? Reason) : CodexServerRequest(Id, Method: "item/commandExecution/requestApproval");
