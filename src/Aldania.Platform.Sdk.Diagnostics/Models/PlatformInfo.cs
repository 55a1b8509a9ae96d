namespace Aldania.Platform.Sdk.Diagnostics.Models;

/// <summary>
/// Information about the hosting platform (host application + runtime environment).
/// </summary>
public record PlatformInfo(
    string ProductName,
    string ProductVersion,
    string OperatingSystem,
    string OsVersion,
    string Architecture,
    string? DotNetVersion = null,
    string? DeviceModel = null);
