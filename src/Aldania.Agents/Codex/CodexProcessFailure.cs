using Aldania.Agents.Protocols.Codex;

namespace Aldania.Agents.Codex;

/// <summary>
/// Tells a failed <c>turn/start</c> that the app server's process or pipe caused apart from one Codex refused.
/// </summary>
internal static class CodexProcessFailure
{
    /// <summary>
    /// True when the process or its pipe failed and the start was still unanswered; <paramref name="failed"/> then
    /// wraps the original in a readable message, otherwise it is the original.
    /// </summary>
    internal static bool TryClaimStart(Exception exception, ICodexAppServer server, Func<bool> startedUnanswered, out Exception failed)
    {
        failed = exception;
        var processFailed = exception is not CodexRpcException
            && (server.Exited.IsCompleted || exception is IOException or ObjectDisposedException or InvalidOperationException);
        if (!processFailed || !startedUnanswered())
        {
            return false;
        }

        failed = new IOException("The Codex app server exited before the turn started.", exception);
        return true;
    }
}
