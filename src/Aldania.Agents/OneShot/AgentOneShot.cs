using Aldania.Agents.Codex;
using Aldania.Agents.Conversations;
using Aldania.Agents.Models;

namespace Aldania.Agents.OneShot;

/// <summary>
/// A single answer, from any provider, with a vendor agent's tools if the request asks for them.
///
/// This is the one-shot composition: everything that has to happen before and after a generation
/// happens here, and how a model gets an answer happens in a strategy. So the pipeline - availability
/// first, so a fallback chain walks past a failure it can see coming - exists once for an API model
/// and a local CLI alike.
/// </summary>
internal sealed class AgentOneShot : IAgentOneShot
{
    private readonly ClaudeCodeOneShot _claude;
    private readonly CodexOneShot _codex;
    private readonly ChatClientOneShot _chat;
    private readonly AgentModelResolver _resolver;

    public AgentOneShot(
        ClaudeCodeOneShot claude,
        CodexOneShot codex,
        ChatClientOneShot chat,
        AgentModelResolver resolver)
    {
        _claude = claude;
        _codex = codex;
        _chat = chat;
        _resolver = resolver;
    }

    public Task<AgentOneShotResult> RunAsync(AgentModel model, AgentOneShotRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        Validate(request);
        return RunOneAsync(model, request, AgentProcessTag.New(), ct);
    }

    public async Task<AgentChainResult> RunAsync(AgentModelChain chain, AgentOneShotRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(chain);
        Validate(request);

        // One tag is shared by every model the chain tries, so all attempts of a single call can
        // be told apart from another call's.
        var tag = AgentProcessTag.New();
        var (result, attempts, totalCost) = await WalkAsync(
            chain,
            model => RunOneAsync(model, request, tag, ct),
            r => r.Usage.CostUsd,
            ct);
        return new AgentChainResult(result, attempts, totalCost);
    }

    public Task<AgentOneShotResult<T>> RunAsync<T>(AgentModel model, AgentOneShotRequest<T> request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        var schema = Validate(request);
        return RunTypedAsync(model, request, schema, AgentProcessTag.New(), ct);
    }

    public async Task<AgentChainResult<T>> RunAsync<T>(AgentModelChain chain, AgentOneShotRequest<T> request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(chain);
        var schema = Validate(request);

        var tag = AgentProcessTag.New();
        var (result, attempts, totalCost) = await WalkAsync(
            chain,
            model => RunTypedAsync(model, request, schema, tag, ct),
            r => r.Usage.CostUsd,
            ct);
        return new AgentChainResult<T>(result, attempts, totalCost);
    }

    // One walk serves the untyped chain and the typed one, because they differ only in which
    // generation runs and which result carries its own usage. Availability comes first for a reason
    // that is visible in the model: an unconfigured provider would otherwise cost a process or a
    // connection attempt before the chain could move on.
    private async Task<(TResult Result, IReadOnlyList<AgentModelAttempt> Attempts, double TotalCost)> WalkAsync<TResult>(
        AgentModelChain chain,
        Func<AgentModel, Task<TResult>> run,
        Func<TResult, double> costOf,
        CancellationToken ct)
    {
        var availability = _resolver.CreateAvailability();
        var attempts = new List<AgentModelAttempt>();
        var totalCost = 0d;

        // An empty chain asks no model and goes straight to the exhausted exception with no
        // attempts and zero cost.
        foreach (var model in chain.Models)
        {
            // A non-null attempt means the model was ruled out before running; it is recorded and
            // costs nothing.
            var skipped = await availability.CheckAsync(model, ct);
            if (skipped is not null)
            {
                attempts.Add(skipped);
                continue;
            }

            try
            {
                var result = await run(model);
                // The cost of earlier failed attempts is added to the winner's own cost, so the
                // total covers everything this call spent.
                return (result, attempts, totalCost + costOf(result));
            }
            catch (AgentOneShotException e)
            {
                // Failures that never started a process carry no cost, so walking onward never
                // double-counts a spend a previous model already reported.
                attempts.Add(new AgentModelAttempt(model, e.Failure, e.Message, e.CostUsd));
                totalCost += e.CostUsd;
            }
        }

        throw new AgentChainExhaustedException(attempts, totalCost);
    }

    private Task<AgentOneShotResult<T>> RunTypedAsync<T>(
        AgentModel model, AgentOneShotRequest<T> request, System.Text.Json.JsonElement schema, string tag, CancellationToken ct) =>
        TypedOneShot.RunAsync(
            model,
            request,
            schema,
            (generation, token) => RunOneAsync(model, generation, tag, token),
            ct);

    /// <summary>
    /// Any provider that is neither ClaudeCode nor Codex is treated as a hosted chat model.
    /// </summary>
    private Task<AgentOneShotResult> RunOneAsync(AgentModel model, AgentOneShotRequest request, string tag, CancellationToken ct) =>
        model.Provider switch
        {
            AgentModelProvider.ClaudeCode => _claude.RunAsync(model, request, tag, ct),
            AgentModelProvider.Codex => _codex.RunAsync(model, request, tag, ct),
            _ => _chat.RunAsync(model, request, ct),
        };

    private static void Validate(AgentOneShotRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Prompt, nameof(request));

        // Read-only tools are scoped to a working directory, so one must be named before anything
        // runs.
        if (request.Tools == AgentToolAccess.ReadOnly && string.IsNullOrWhiteSpace(request.WorkingDirectory))
            throw new ArgumentException("A read-only request needs a working directory.", nameof(request));

        AgentEnvironment.Validate(request.Environment, nameof(request));

        // A null budget means no limit; only a set value of zero or less, or NaN, is rejected.
        if (request.MaxBudgetUsd is { } b && (double.IsNaN(b) || b <= 0))
            throw new ArgumentException("MaxBudgetUsd must be positive.", nameof(request));

        // Checked last and against the file system, so a missing directory fails here rather than
        // inside a provider.
        if (request.WorkingDirectory is { } workingDirectory && !Directory.Exists(workingDirectory))
            throw new ArgumentException($"The working directory {workingDirectory} does not exist.", nameof(request));
    }

    private static System.Text.Json.JsonElement Validate<T>(AgentOneShotRequest<T> request)
    {
        ArgumentNullException.ThrowIfNull(request);
        Validate(request.Request);

        // The schema comes from T, so a hand-set one could contradict what the typed parse
        // expects.
        if (request.Request.ResponseSchema is not null)
        {
            throw new ArgumentException(
                $"A typed request derives its schema from {typeof(T).Name}; leave ResponseSchema unset.",
                nameof(request));
        }
        if (request.MaxRegenerations < 0)
            throw new ArgumentException("MaxRegenerations cannot be negative.", nameof(request));

        // A null entry would fail only after a generation had been paid for, so it is rejected up
        // front.
        if (request.Guardrails is { } guardrails && guardrails.Any(guardrail => guardrail is null))
            throw new ArgumentException("Guardrails cannot contain null.", nameof(request));

        return TypedOneShot.SchemaOf(request);
    }
}
