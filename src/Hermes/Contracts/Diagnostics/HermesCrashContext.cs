namespace Hermes.Contracts.Diagnostics;

/// <summary>
/// What Hermes knows about a native or WebView crash when it hands it to a crash reporter.
/// </summary>
public sealed record HermesCrashContext(
    bool IsWebViewCrash,
    string? Signal,
    string Message,
    IReadOnlyList<string> NativeFrames,
    DateTimeOffset OccurredAt);
