using System.Text.Json.Serialization;

namespace Aldania.Platform.Sdk.Diagnostics.Models;

/// <summary>
/// A report of an unhandled crash.
/// </summary>
public record CrashReport(
    ExceptionInfo Exception,
    PlatformInfo Platform,
    DateTimeOffset CrashedAt,
    [property: JsonIgnore] CrashSource Source,
    string? AnonymousSessionId = null,
    IDictionary<string, string>? AdditionalContext = null);
