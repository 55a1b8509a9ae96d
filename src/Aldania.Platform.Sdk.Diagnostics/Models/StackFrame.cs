namespace Aldania.Platform.Sdk.Diagnostics.Models;

/// <summary>
/// A single frame in a captured stack trace. Lightweight, serializable representation
/// for inclusion in crash reports.
/// </summary>
public record StackFrame(
    string? FileName,
    string? MethodName,
    string? TypeName,
    int? LineNumber,
    int? ColumnNumber);
