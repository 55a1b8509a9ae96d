namespace Aldania.Agents.Protocols.ClaudeCode;

/// <summary>
/// Creates <see cref="IClaudeCliProcess"/> instances from
/// <see cref="ClaudeCliOptions"/>. Does not negotiate the handshake —
/// <see cref="Protocol.ClaudeCliSession"/> owns that step on top.
/// </summary>
public interface IClaudeCliProcessFactory
{
    /// <summary>
    /// Returns before any handshake; disposing the returned handle falls to the caller.
    /// </summary>
    Task<IClaudeCliProcess> StartAsync(ClaudeCliOptions options, CancellationToken ct = default);
}
