namespace Aldania.Platform.Sdk.Diagnostics;

/// <summary>
/// The host application as the platform SDK names it; set by AddPlatformDiagnostics.
/// </summary>
public static class PlatformApp
{
    /// <summary>
    /// The application's name, which also names its outbox folder; null falls back to "Aldania".
    /// </summary>
    public static string? Name { get; set; }
}
