namespace Aldania.Agents.Protocols.ClaudeCode;

/// <summary>
/// One-shot invocations. RunAsync returns the raw stdout; RunJsonAsync parses it line by line as
/// NDJSON. A bidirectional session goes through IClaudeCliProcessFactory instead.
/// </summary>
public interface IClaudeCliRunner
{
    /// <summary>
    /// Runs a single one-shot <c>claude --print</c> invocation and returns its
    /// stdout. Reports <see cref="ClaudeCliErrorKind.NotInstalled"/> if the CLI
    /// is missing, <see cref="ClaudeCliErrorKind.NotLoggedIn"/> if it's
    /// installed but unauthenticated, or
    /// <see cref="ClaudeCliErrorKind.Crashed"/> on a non-zero exit without
    /// hanging indefinitely.
    /// </summary>
    Task<ClaudeCliRunResult> RunAsync(ClaudeCliRunOptions options, CancellationToken ct = default);

    /// <summary>
    /// Like <see cref="RunAsync"/>, but for modes like
    /// <c>--output-format stream-json</c> where stdout is newline-delimited
    /// JSON rather than a single blob — splits the captured stdout into one
    /// parsed <see cref="ClaudeStreamMessage"/> per non-blank line.
    /// </summary>
    Task<ClaudeCliPrintResult> RunJsonAsync(ClaudeCliPrintOptions options, CancellationToken ct = default);
}
