using System.Threading.Channels;

namespace Aldania.Agents.Protocols.ClaudeCode;

/// <summary>
/// Handle to a running bidirectional <c>claude --print</c> child process.
/// Input (prompt, permission answers, etc.) is written as
/// newline-delimited stream-json on the child's stdin; output arrives as a
/// stream of typed messages via <see cref="Messages"/>.
/// </summary>
public interface IClaudeCliProcess : IAsyncDisposable
{
    /// <summary>NDJSON output, decoded into typed messages as they arrive.</summary>
    ChannelReader<ClaudeStreamMessage> Messages { get; }

    /// <summary>
    /// Completes with the child's exit code when it terminates (gracefully
    /// or not). Never throws — a failed/killed process reports its exit
    /// code through this task rather than faulting it.
    /// </summary>
    Task<int> Exited { get; }

    /// <summary>Process identity and attribution, for cleanup/reconnect registries.</summary>
    Aldania.Agents.Protocols.Processes.CliProcessInfo Process { get; }

    /// <summary>
    /// Writes a plain user message on the same control channel the
    /// interactive TUI's "type a request" surface maps to: a JSON object
    /// <c>{"type":"user","message":{"role":"user","content":"..."}}</c>
    /// followed by a newline.
    /// </summary>
    Task SendUserMessageAsync(string text, CancellationToken ct = default);

    /// <summary>
    /// Answers a <see cref="ClaudeControlRequestBody"/> the child sent,
    /// identified by the request's own <c>request_id</c> — required, since
    /// the child blocks until its reply arrives, and a reply keyed to the
    /// wrong id is dropped the same way an unmatched notification is.
    ///
    /// <para><paramref name="body"/> must be the CLI's own
    /// <c>ClaudeControlResponseBody</c>, not <see cref="ClaudePermissionGrant"/>
    /// itself — putting a permission grant with all its fields into the wire
    /// union as one would put the caller's own serialization choice onto the
    /// library, silently producing a legacy-looking
    /// <c>{"subtype":"success"}</c> reply rather than the rich permission
    /// grant the caller intended. The library owns its own wire format
    /// (<c>ClaudeWireSerializerContext</c> is the single source of truth),
    /// and the caller constructs the CLI's response body, the same way it
    /// constructs anything else the library serializes.</para>
    /// </summary>
    Task RespondToControlRequestAsync(string requestId, ClaudeControlResponseBody body, CancellationToken ct = default);

    /// <summary>
    /// Denies the CLI's currently-pending control request, identified by
    /// its <c>request_id</c>, with the given human-readable
    /// <paramref name="error"/> — the single denial path, replacing each
    /// consumer's own hand-rolled <c>PermissionGrant.Deny(reason)</c>
    /// response (and its separate Suppress-the-late-answer synthesized
    /// denial).
    /// </summary>
    Task RespondToControlRequestWithErrorAsync(string requestId, string error, CancellationToken ct = default);

    /// <summary>Changes the active permission mode for subsequent tool calls.</summary>
    Task SetPermissionModeAsync(ClaudePermissionMode mode, CancellationToken ct = default);

    /// <summary>
    /// Writes a <c>set_model</c> control request — changes which model the
    /// child process uses for subsequent turns, without any round-trip to
    /// discover the right id first (the UI dropdown's options come from
    /// <c>ClaudeInitializeResponse.ContextUsage.AvailableModels</c>, so the
    /// id is already known to be one the CLI will accept).
    /// </summary>
    Task SetModelAsync(string? modelId, CancellationToken ct = default);

    /// <summary>Writes an <c>interrupt</c> control request to cancel the in-flight turn.</summary>
    Task InterruptAsync(CancellationToken ct = default);

    /// <summary>
    /// Stops reading, closes stdin, and asks the child to exit. Idempotent.
    /// </summary>
    Task StopAsync(CancellationToken ct = default);
}
