namespace Aldania.Agents.Protocols.Codex;

/// <summary>
/// Raised when the peer answers a request with an <c>error</c> response instead of a result.
/// </summary>
public sealed class CodexRpcException(string method, int code, string message)
    : Exception(message)
{
    /// <summary>
    /// Gets the method name of the request that failed.
    /// </summary>
    public string Method { get; } = method;

    /// <summary>
    /// Gets the protocol-defined error code.
    /// </summary>
    public int Code { get; } = code;
}
