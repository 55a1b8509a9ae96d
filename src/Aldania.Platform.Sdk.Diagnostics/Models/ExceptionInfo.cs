namespace Aldania.Platform.Sdk.Diagnostics.Models;

/// <summary>
/// A serializable snapshot of an exception.
/// </summary>
public record ExceptionInfo(string ExceptionType, string? Message, IReadOnlyList<StackFrame> StackTrace, ExceptionInfo? InnerException = null);
