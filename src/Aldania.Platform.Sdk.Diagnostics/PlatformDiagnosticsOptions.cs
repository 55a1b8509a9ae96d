namespace Aldania.Platform.Sdk.Diagnostics;

/// <summary>
/// What a host tells the diagnostics SDK in AddPlatformDiagnostics.
/// </summary>
public sealed class PlatformDiagnosticsOptions
{
    /// <summary>
    /// The platform's address; every request path is relative to it. Required.
    /// </summary>
    public Uri? BaseAddress { get; set; }

    /// <summary>
    /// The application's name, stored in <see cref="PlatformApp.Name"/>.
    /// </summary>
    public string? AppName { get; set; }

    /// <summary>
    /// The product reported in each report; the entry assembly's name when unset.
    /// </summary>
    public string? ProductName { get; set; }

    /// <summary>
    /// The version reported in each report; the entry assembly's version when unset.
    /// </summary>
    public string? ProductVersion { get; set; }

    /// <summary>
    /// Where undelivered reports wait; blank keeps the default folder.
    /// </summary>
    public string? OutboxDirectory { get; set; }
}
