namespace Aldania.Agents.Conversations;

/// <summary>
/// A fixed observer handed to a runner before its adapter exists.
/// </summary>
/// <remarks>
/// <see cref="Attach"/> swaps in the observer that subsequent spawns report to. A run in
/// flight reads the reference at spawn time; before any observer is attached the
/// forwarder does nothing.
/// </remarks>
internal sealed class AgentProcessRelay : IAgentProcessObserver
{
    /// <summary>
    /// Volatile so a spawn on another thread reads the latest attached observer without locking.
    /// </summary>
    private volatile IAgentProcessObserver? _target;

    /// <summary>Routes subsequent spawns to <paramref name="target"/>.</summary>
    public void Attach(IAgentProcessObserver target) => _target = target;

    /// <summary>
    /// With no observer attached yet, the event is dropped rather than queued; a later Attach does
    /// not replay it.
    /// </summary>
    public ValueTask ProcessStartedAsync(AgentProcess process, CancellationToken ct) =>
        _target?.ProcessStartedAsync(process, ct) ?? ValueTask.CompletedTask;

    /// <summary>
    /// An exit is routed to whichever observer is attached at exit time, which may differ from the
    /// one that saw the start.
    /// </summary>
    public ValueTask ProcessExitedAsync(AgentProcess process, int? exitCode, CancellationToken ct) =>
        _target?.ProcessExitedAsync(process, exitCode, ct) ?? ValueTask.CompletedTask;
}
