namespace Aldania.Platform.Sdk.Licensing;

/// <summary>
/// The license window lengths, stated once.
/// </summary>
public static class LicensePolicy
{
    /// <summary>
    /// How long after a paid subscription ends the license still holds.
    /// </summary>
    public static readonly TimeSpan GracePeriod = TimeSpan.FromDays(7);

    /// <summary>
    /// 330 days in total, spelled as a sum of two parts.
    /// </summary>
    public static readonly TimeSpan FallbackMinimumTerm = TimeSpan.FromDays(30 + 300);
}
