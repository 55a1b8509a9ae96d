using System.Text.Json;
using Aldania.Agents.Conversations;
using Aldania.Agents.Models;

namespace Aldania.Agents.OneShot;

/// <summary>
/// What to ask one model.
/// </summary>
/// <param name="Prompt">
/// The turn itself. An operational artifact for the model, not persona copy to edit
/// in place.
/// </param>
/// <param name="SystemPrompt">
/// Steering applied with this call only. It is not stored on a conversation's instruction
/// history and never surfaces as a seat entry — one-shot steering and seat presets are disjoint
/// inputs.
/// </param>
/// <param name="WorkingDirectory">
/// Where a model that may inspect the host looks from. Unused with <see cref="AgentToolAccess.None"/>.
/// </param>
/// <param name="Tools">
/// What the model may do. Defaults to a pure single-turn language response, which is what
/// makes a council run side-effect free.
/// </param>
/// <param name="ResponseSchema">
/// When set, the reply is constrained to this JSON Schema and surfaces as
/// <see cref="AgentOneShotResult.Output"/>. This is the primary path for typed invocation.
/// </param>
/// <param name="Timeout">
/// The whole-request budget, distinct from <see cref="AgentRetryPolicy.RequestTimeout"/> (which
/// bounds one attempt). <c>null</c> leaves the call unbounded beyond any host-level timeout or
/// cancellation.
/// </param>
/// <param name="Effort">Reasoning effort, where the model exposes levels.</param>
/// <param name="MaxBudgetUsd">
/// A spend cap for the run. Applies to external seats; a self-hosted model reports no spend, so
/// the cap is accepted but unenforced there.
/// </param>
/// <param name="Environment">
/// Environment variables set for the spawned process only. <c>CLAUDE_CODE_OAUTH_TOKEN</c> is
/// rejected: a one-shot authenticates with a machine key, and a subscription token is both the
/// wrong account for automation and explicitly disallowed for it under Anthropic's
/// <a href="https://code.claude.com/docs/en/authentication#agent-sdk-programmatic-access-and-automation">Agent SDK terms</a>.
/// </param>
/// <param name="Processes">
/// The sink for this run's subprocess, when the caller keeps one. Optional by design: a
/// council of one-shot seats, a title call, or any other bounded invocation has no live process
/// roster and passes nothing, so its subprocess is observed as unroosted and never stoppable.
/// When set, the run reports its <c>claude</c> child's pid and non-secret argv through it and
/// its exit when one is observed.
/// </param>
public sealed record AgentOneShotRequest(
    string Prompt,
    string? SystemPrompt = null,
    string? WorkingDirectory = null,
    AgentToolAccess Tools = AgentToolAccess.None,
    JsonElement? ResponseSchema = null,
    TimeSpan? Timeout = null,
    AgentEffort? Effort = null,
    double? MaxBudgetUsd = null,
    IReadOnlyDictionary<string, string>? Environment = null,
    IAgentProcessObserver? Processes = null);

/// <summary>
/// One model's answer, and the call's trailing-turn cost signal where the runtime supports it.
/// </summary>
/// <param name="Text">The model's reply.</param>
/// <param name="Output">
/// The parsed structured result, when the request named a <see cref="AgentOneShotRequest.ResponseSchema"/>.
/// </param>
/// <param name="Usage">
/// Populated where the runtime reports it. The CLI reports a trailing-turn cost estimate —
/// <c>total_cost_usd</c>, not a meter of the whole run — so <see cref="AgentUsage.TotalCostUsd"/>
/// is the cost signal a one-shot actually has, and where the CLI withholds it (a flat-rate
/// subscription) none is reported rather than a misleading <c>$0</c>.
/// </param>
/// <param name="Duration">Wall-clock time for this one model.</param>
public sealed record AgentOneShotResult(
    AgentModel Model,
    string Text,
    JsonElement? Output,
    AgentUsage Usage,
    TimeSpan Duration);
