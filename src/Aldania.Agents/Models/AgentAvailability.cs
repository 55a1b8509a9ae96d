/*
 * Decides, before any request is sent, whether a model can run, returning a failed attempt that
 * explains why or null when it can. CheckAsync picks a check by provider. Claude Code and Codex
 * read a CLI status for the configured path, Local looks the model up in the server's listing, and
 * every other provider only needs a non-blank API key. The two CLI statuses and the local listing
 * are fetched on first use and kept for the life of the instance, while the key is read again on
 * every call.
 */
namespace Aldania.Agents.Models;

using ChatClients;
using OneShot;
using Protocols.ClaudeCode;
using Protocols.Codex;

/// <summary>
/// Whether a model can be used right now. Checked up front, so a model that
/// cannot be used is passed over without spending a request on it.
/// </summary>
internal sealed class AgentAvailability
{
    private readonly IClaudeCliStatusProvider cliStatus;
    private readonly ICodexStatusProvider codexStatus;
    private readonly IAgentProviderConfiguration configuration;
    private readonly ILocalModelDiscovery localModels;

    /// <summary>
    /// Null until the first Claude check. After that it is reused, so a login made later is not
    /// seen by this instance.
    /// </summary>
    private ClaudeCliStatus? _cli;
    private CodexCliStatus? _codex;
    private IReadOnlyList<AgentModel>? _local;

    public AgentAvailability(
        IClaudeCliStatusProvider cliStatus,
        ICodexStatusProvider codexStatus,
        IAgentProviderConfiguration configuration,
        ILocalModelDiscovery localModels)
    {
        this.cliStatus = cliStatus;
        this.codexStatus = codexStatus;
        this.configuration = configuration;
        this.localModels = localModels;
    }

    /// <summary>
    /// The attempt describing why the model cannot run, or <see langword="null"/>
    /// when it can.
    /// </summary>
    public async Task<AgentModelAttempt?> CheckAsync(AgentModel model, CancellationToken ct)
        => model.Provider switch
        {
            AgentModelProvider.ClaudeCode => await CheckClaudeAsync(model, ct),
            AgentModelProvider.Codex => await CheckCodexAsync(model, ct),
            AgentModelProvider.Local => await CheckLocalAsync(model, ct),

            // Everything else needs a key and nothing else.
            _ => await CheckKeyAsync(model, ct),
        };

    private async Task<AgentModelAttempt?> CheckClaudeAsync(AgentModel model, CancellationToken ct)
    {
        // Because ??= skips its whole right side once _cli is set, the CLI path is also resolved
        // only on the first check.
        _cli ??= await cliStatus.GetStatusAsync(await configuration.GetClaudeCliPathAsync(ct), ct);

        if (_cli.Ready)
        {
            return null;
        }

        // An installed CLI that is not ready is reported as logged out. Otherwise the provider's
        // own error is preferred over the generic not-found text.
        var message = _cli.Installed
            ? "The Claude CLI is not logged in."
            : _cli.Error ?? "The Claude CLI was not found.";

        return new(model, AgentOneShotFailure.Unavailable, message);
    }

    private async Task<AgentModelAttempt?> CheckCodexAsync(AgentModel model, CancellationToken ct)
    {
        _codex ??= await codexStatus.GetStatusAsync(await configuration.GetCodexCliPathAsync(ct), ct);

        if (_codex.Ready)
        {
            return null;
        }

        var message = _codex.Installed
            ? "The Codex CLI is not signed in."
            : _codex.Error ?? "The Codex CLI was not found.";

        return new(model, AgentOneShotFailure.Unavailable, message);
    }

    /// <summary>
    /// A null, empty or whitespace-only key counts as missing and gives NotConfigured rather than
    /// Unavailable.
    /// </summary>
    private async Task<AgentModelAttempt?> CheckKeyAsync(AgentModel model, CancellationToken ct)
        => string.IsNullOrWhiteSpace(await configuration.GetApiKeyAsync(model.Provider, ct))
            ? new(model, AgentOneShotFailure.NotConfigured, $"No API key is configured for {model.Provider}.")
            : null;

    private async Task<AgentModelAttempt?> CheckLocalAsync(AgentModel model, CancellationToken ct)
    {
        // Listing the server costs a request, so it happens only once.
        _local ??= await localModels.ListAsync(ct);

        // Ids are compared ordinally, so "Foo" does not match "foo".
        if (_local.Any(listed => string.Equals(listed.Id, model.Id, StringComparison.Ordinal)))
        {
            return null;
        }

        // An empty listing is read as the server not answering, since a reachable server with no
        // models cannot be told apart here.
        var message = _local.Count is 0
            ? "No local model server answered."
            : $"The local model server does not list {model.Id}.";

        return new(model, AgentOneShotFailure.Unavailable, message);
    }
}
