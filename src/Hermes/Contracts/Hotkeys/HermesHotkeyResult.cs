namespace Hermes.Contracts.Hotkeys;

public enum HermesHotkeyStatus
{
    Registered,
    UnsupportedKey,
    Conflict,
    Failed,
}

/// <summary>The outcome of a hotkey registration; Accelerator is the canonical string when registered.</summary>
public sealed class HermesHotkeyResult(HermesHotkeyStatus status, string? accelerator = null, string? detail = null)
{
    public HermesHotkeyStatus Status { get; } = status;
    public string? Accelerator { get; } = accelerator;
    public string? Detail { get; } = detail;
}
