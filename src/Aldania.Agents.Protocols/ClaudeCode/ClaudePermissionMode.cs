namespace Aldania.Agents.Protocols.ClaudeCode;

/// <summary>
/// Values accepted by the <c>--permission-mode</c> CLI flag and the
/// <see cref="ClaudeSetPermissionModeRequest"/> control request body.
/// </summary>
public enum ClaudePermissionMode
{
    /// <summary>
    /// Underlying values follow declaration order, so Default is 0 and the enum's default value.
    /// </summary>
    Default,

    AcceptEdits,

    Plan,

    Auto,
}
