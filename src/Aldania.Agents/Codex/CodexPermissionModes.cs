using Aldania.Agents.Conversations;
using Aldania.Agents.Protocols.Codex;

namespace Aldania.Agents.Codex;

/// <summary>
/// Maps the provider-neutral permission modes onto Codex's approval policies and
/// sandbox settings.
/// </summary>
internal static class CodexPermissionModes
{
    /// <summary>
    /// Every mode uses "untrusted", so Codex always asks; Auto's requests are then accepted by the
    /// conversation itself, which keeps edits inside the workspace.
    /// </summary>
    internal static string ToApprovalPolicy(this AgentPermissionMode mode)
        => "untrusted";

    /// <summary>
    /// Plan is the only read-only mode; all other modes may write within the workspace.
    /// </summary>
    internal static string ToSandboxMode(this AgentPermissionMode mode)
        => mode == AgentPermissionMode.Plan
            ? "read-only"
            : "workspace-write";

    /// <summary>
    /// The sandbox for the mode as a <c>SandboxPolicy</c> object.
    /// </summary>
    internal static object ToSandboxPolicy(
        this AgentPermissionMode mode,
        IReadOnlyList<string> additionalDirectories)
        => mode == AgentPermissionMode.Plan
            ? new { type = "readOnly", networkAccess = false }
            : new
            {
                type = "workspaceWrite",
                writableRoots = additionalDirectories ?? Array.Empty<string>(),
                networkAccess = false,
                excludeTmpdirEnvVar = false,
                excludeSlashTmp = false,
            };

    /// <summary>
    /// Only AcceptEdits reports that it accepts edits itself.
    /// </summary>
    internal static bool AcceptsEditsItself(this AgentPermissionMode mode)
        => mode == AgentPermissionMode.AcceptEdits;
}
