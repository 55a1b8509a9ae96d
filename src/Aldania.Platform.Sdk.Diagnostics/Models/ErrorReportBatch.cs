namespace Aldania.Platform.Sdk.Diagnostics.Models;

/// <summary>
/// Several error reports sent together.
/// </summary>
public record ErrorReportBatch(IReadOnlyList<ErrorReport> Reports);
