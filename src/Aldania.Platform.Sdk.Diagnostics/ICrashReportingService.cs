using Hermes.Contracts.Diagnostics;
using Aldania.Platform.Sdk.Diagnostics.Models;

namespace Aldania.Platform.Sdk.Diagnostics;

/// <summary>
/// Managed crash reports and Hermes native crash contexts share one entry point.
/// </summary>
public interface ICrashReportingService
{
    void ReportCrash(CrashReport report);

    /// <summary>
    /// Reports a native crash from a context provided by Hermes.
    /// </summary>
    void ReportCrash(HermesCrashContext context);
}
