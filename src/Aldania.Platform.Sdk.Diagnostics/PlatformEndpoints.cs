using System.Text.Json;

namespace Aldania.Platform.Sdk.Diagnostics;

/// <summary>
/// The platform client and the diagnostics paths under its address, stated once.
/// </summary>
internal static class PlatformEndpoints
{
    /// <summary>
    /// The named HTTP client; licensing resolves the same name.
    /// </summary>
    public const string ClientName = "Platform";

    public const string Crashes = "diagnostics/crashes";
    public const string Errors = "diagnostics/errors";
    public const string Bugs = "diagnostics/bugs";

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
