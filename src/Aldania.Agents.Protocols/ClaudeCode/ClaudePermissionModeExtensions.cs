namespace Aldania.Agents.Protocols.ClaudeCode;

public static class ClaudePermissionModeExtensions
{
    /// <summary>The value of <c>--permission-mode</c> and of a <c>set_permission_mode</c> request.</summary>
    public static string ToCliFlag(this ClaudePermissionMode mode) => mode switch
    {
        ClaudePermissionMode.Default => "default",
        ClaudePermissionMode.AcceptEdits => "acceptEdits",
        ClaudePermissionMode.Plan => "plan",
        ClaudePermissionMode.Auto => "auto",
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null),
    };
}
