using Hermes.Contracts.Hotkeys;
using Hermes.Menu;

namespace Hermes.Abstractions;

/// <summary>System-wide hotkeys of a platform.</summary>
public interface IGlobalHotkeyBackend
{
    bool IsSupported { get; }
    string? UnsupportedReason { get; }
    /// <summary>Raised with the id of the hotkey that was pressed.</summary>
    event Action<string>? Activated;
    Task<HermesHotkeyResult> RegisterAsync(string id, Accelerator accelerator, string description, CancellationToken ct);
    Task UnregisterAsync(string id);
}
