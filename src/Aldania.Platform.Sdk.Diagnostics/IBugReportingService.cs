/*
 * Declares an asynchronous contract for submitting a BugReport; callers await the returned Task.
 */
using Aldania.Platform.Sdk.Diagnostics.Models;

namespace Aldania.Platform.Sdk.Diagnostics;

public interface IBugReportingService
{
    Task ReportBugAsync(BugReport report);
}
