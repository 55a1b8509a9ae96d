namespace Aldania.Platform.Sdk.Diagnostics.Outbox;

/// <summary>
/// The folders the SDK keeps undelivered reports in.
/// </summary>
internal static class ReportDirectories
{
    /// <summary>
    /// Where undelivered error reports wait before delivery.
    /// </summary>
    public const string Errors = "errors";

    /// <summary>
    /// Where undelivered crash reports wait before delivery.
    /// </summary>
    public const string Crashes = "crashes";

    /// <summary>
    /// The root the outbox lives under, where it is configured explicitly or kept by default.
    /// </summary>
    /// <param name="configured">Where the application asked for the outbox to live.</param>
    /// <remarks>
    /// Without a configured value the outbox lives under the local application data folder,
    /// or under the temporary folder when there is none.
    /// </remarks>
    public static string Root(string configured)
    {
        // A value of only whitespace counts as unset, so a blank setting falls back to the default
        // folder instead of being used as a path.
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured;
        }
        var localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // When the platform has no local application data folder, GetFolderPath returns an empty
        // string and the temporary folder is used instead. A null app name falls back to a fixed
        // folder name.
        return Path.Combine(string.IsNullOrEmpty(localData) ? Path.GetTempPath() : localData, PlatformApp.Name ?? "Aldania", "PlatformReports");
    }
}
