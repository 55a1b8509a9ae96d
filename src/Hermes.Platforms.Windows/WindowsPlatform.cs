using System.Runtime.Versioning;
using Hermes.Abstractions;

namespace Hermes.Platforms.Windows;

/// <summary>Creates the Windows backends for the Hermes clipboard and global hotkey services.</summary>
[SupportedOSPlatform("windows")]
public static class WindowsPlatform
{
    public static IClipboardBackend CreateClipboardBackend() => new WindowsClipboardBackend();
    public static IGlobalHotkeyBackend CreateGlobalHotkeyBackend() => new WindowsGlobalHotkeyBackend();
}
