using Microsoft.Extensions.Logging;

namespace Aldania.Platform.Sdk.Diagnostics.Models;

/// <summary>
/// A report of a logged error.
/// </summary>
public record ErrorReport(
    string Message,
    LogLevel Level,
    string Category,
    ExceptionInfo? Exception,
    PlatformInfo Platform,
    DateTimeOffset OccurredAt,
    string? AnonymousSessionId = null,
    IDictionary<string, string>? Scopes = null);
