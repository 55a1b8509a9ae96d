namespace Aldania.Platform.Sdk.Licensing;

/// <summary>
/// The three diagnostics consents a person can keep turned on for an app.
/// </summary>
public sealed record DiagnosticsChoices(bool UsageTelemetry, bool CrashReporting, bool ErrorReporting)
{
    public static DiagnosticsChoices AllOn { get; } = new(true, true, true);
    public static DiagnosticsChoices AllOff { get; } = new(false, false, false);
}

/// <summary>
/// Decides what the diagnostics section does in a given license state. The
/// stored values are never rewritten by this; the result is what collection
/// uses and what the section displays.
/// </summary>
public static class DiagnosticsPolicy
{
    /// <summary>
    /// An unresolved license turns everything off; an unlicensed tier forces all three on; only a
    /// resolved paid tier uses the stored choices.
    /// </summary>
    public static DiagnosticsChoices Resolve(bool licenseResolved, LicenseTier tier, DiagnosticsChoices stored)
        => !licenseResolved ? DiagnosticsChoices.AllOff
            : tier is LicenseTier.Free ? DiagnosticsChoices.AllOn
            : stored;
}
