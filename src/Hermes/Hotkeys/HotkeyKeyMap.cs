using Hermes.Menu;

namespace Hermes.Hotkeys;

/// <summary>Maps accelerators to Windows hotkey modifiers and virtual-key codes.</summary>
public static class HotkeyKeyMap
{
    public static uint WindowsModifiers(Accelerator accelerator) =>
        (accelerator.Alt ? 1u : 0) | (accelerator.Ctrl ? 2u : 0) | (accelerator.Shift ? 4u : 0) | (accelerator.Meta ? 8u : 0);

    /// <summary>Null for a key Windows has no virtual-key code for.</summary>
    public static ushort? WindowsVirtualKey(Key key) => key switch
    {
        >= Key.A and <= Key.Z => (ushort)(0x41 + (key - Key.A)),
        >= Key.D0 and <= Key.D9 => (ushort)(0x30 + (key - Key.D0)),
        >= Key.F1 and <= Key.F24 => (ushort)(0x70 + (key - Key.F1)),
        Key.Space => 0x20,
        Key.Enter => 0x0D,
        Key.Escape => 0x1B,
        Key.Tab => 0x09,
        >= Key.Left and <= Key.Down => (ushort)(0x25 + (key - Key.Left)),
        _ => null,
    };
}
