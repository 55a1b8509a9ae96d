using System.Reflection;
using System.Runtime.InteropServices;
using Aldania.Platform.Sdk.Diagnostics.Models;

namespace Aldania.Platform.Sdk.Diagnostics;

/// <summary>
/// The facts every report carries: the platform, the anonymous session, and exception snapshots.
/// </summary>
internal sealed class DiagnosticsSnapshot(PlatformDiagnosticsOptions options)
{
    /// <summary>
    /// One id per process, so reports of one run can be grouped without naming the person.
    /// </summary>
    public static string SessionId { get; } = Guid.NewGuid().ToString("N");

    public PlatformInfo Platform { get; } = new(
        options.ProductName ?? Assembly.GetEntryAssembly()?.GetName().Name ?? "unknown",
        options.ProductVersion ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0",
        OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : OperatingSystem.IsLinux() ? "Linux" : RuntimeInformation.OSDescription,
        Environment.OSVersion.Version.ToString(),
        RuntimeInformation.OSArchitecture.ToString(),
        RuntimeInformation.FrameworkDescription);

    public static ExceptionInfo Capture(Exception exception) => new(
        exception.GetType().FullName ?? exception.GetType().Name,
        exception.Message,
        new System.Diagnostics.StackTrace(exception, true).GetFrames().Select(frame =>
        {
            var method = frame.GetMethod();
            var line = frame.GetFileLineNumber();
            var column = frame.GetFileColumnNumber();
            return new StackFrame(frame.GetFileName(), method?.Name, method?.DeclaringType?.FullName, line == 0 ? null : line, column == 0 ? null : column);
        }).ToList(),
        exception.InnerException is { } inner ? Capture(inner) : null);
}
