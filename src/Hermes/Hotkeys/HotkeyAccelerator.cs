using Hermes.Menu;

namespace Hermes.Hotkeys;

public static class HotkeyAccelerator
{
    /// <summary>Modifiers in the order Ctrl, Alt, Shift, Meta, then the key, e.g. "Ctrl+Shift+K".</summary>
    public static string ToCanonicalString(Accelerator accelerator)
    {
        var parts = new List<string>(5);
        if (accelerator.Ctrl) parts.Add("Ctrl");
        if (accelerator.Alt) parts.Add("Alt");
        if (accelerator.Shift) parts.Add("Shift");
        if (accelerator.Meta) parts.Add("Meta");
        parts.Add(accelerator.Key is >= Key.D0 and <= Key.D9 ? (accelerator.Key - Key.D0).ToString() : accelerator.Key.ToString());
        return string.Join('+', parts);
    }
}
