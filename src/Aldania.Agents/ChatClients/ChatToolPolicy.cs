using System.Text.Json;
using Aldania.Agents.Approvals;
using Aldania.Agents.Conversations;
using Aldania.Agents.Models;
using Microsoft.Extensions.AI;

namespace Aldania.Agents.ChatClients;

/// <summary>
/// Decides what may run, what must wait for the person, and what is shown on that card.
/// </summary>
internal sealed class ChatToolPolicy
{
    /// <summary>
    /// What the model reads instead of the result of a call refused in plan mode.
    /// </summary>
    internal const string PlanRefusal =
        "Plan mode is on, so this tool is not available. Describe the change instead of making it.";

    /// <summary>
    /// The line that tells the model plan mode is on.
    /// </summary>
    internal const string PlanPromptLine =
        "Plan mode is on. Investigate and propose a plan; do not change files or run commands until the user leaves plan mode.";

    /// <summary>
    /// The argument a shell tool's command is read from.
    /// </summary>
    private const string CommandArgument = "command";

    private readonly IReadOnlyList<AIFunction> _tools;
    private readonly Dictionary<string, AIFunction> _byName;
    private readonly IAgentToolApprovalEvaluator _evaluator;
    private readonly string _workingDirectory;
    private readonly AgentModelProvider _provider;

    public ChatToolPolicy(
        IReadOnlyList<AIFunction> tools,
        IAgentToolApprovalEvaluator evaluator,
        string workingDirectory,
        AgentModelProvider provider)
    {
        _tools = tools;
        // ToDictionary throws on a repeated name, which the factory checks for before this is
        // built.
        _byName = tools.ToDictionary(tool => tool.Name, StringComparer.Ordinal);
        _evaluator = evaluator;
        _workingDirectory = workingDirectory;
        _provider = provider;
    }

    /// <summary>
    /// The tools the model may be offered this turn. In plan mode, tools that change things are
    /// left out; when none remain, null.
    /// </summary>
    public IList<AITool>? ToolsFor(AgentPermissionMode mode)
    {
        // Read-only and generic tools stay visible in plan mode; only write and shell kinds are
        // hidden.
        var visible = _tools
            .Where(tool => mode != AgentPermissionMode.Plan
                || !ChangesThings(AgentToolKinds.KindOf(tool)))
            .ToList<AITool>();
        // Null rather than an empty list, so a turn with no tools offers none.
        return visible.Count == 0 ? null : visible;
    }

    /// <summary>
    /// What an approval card shows, and what the evaluators decide from.
    /// </summary>
    /// <remarks>
    /// A shell tool's command is read from <see cref="CommandArgument"/>; a host tool is
    /// identified by its name.
    /// </remarks>
    public AgentToolRequest Describe(FunctionCallContent call)
    {
        // Missing arguments serialize as an empty object, so StringArgument always sees an object.
        var input = JsonSerializer.SerializeToElement(
            call.Arguments ?? new Dictionary<string, object?>(),
            AIJsonUtilities.DefaultOptions);

        // A call naming an unknown tool is described as generic.
        var kind = _byName.TryGetValue(call.Name, out var tool)
            ? AgentToolKinds.KindOf(tool)
            : AgentToolKind.Other;

        return new AgentToolRequest(
            call.Name,
            input,
            kind,
            kind == AgentToolKind.Shell ? StringArgument(input, CommandArgument) : null,
            // Host operations are matched by the tool's name.
            kind == AgentToolKind.Host ? call.Name : null);
    }

    /// <summary>
    /// What the orchestrator does with one requested tool call.
    /// A tool that cannot ask runs as it is; plan mode refuses only tools whose kind changes things.
    /// </summary>
    public ChatToolDecision Decide(
        FunctionCallContent call,
        AgentPermissionMode mode,
        IReadOnlySet<string> alwaysAllowed)
    {
        var request = Describe(call);
        // Unknown tools and tools that cannot ask run without any check, even in plan mode.
        if (!_byName.TryGetValue(call.Name, out var tool) || !AgentToolKinds.CanAsk(tool))
            return new ChatToolDecision(ChatToolOutcome.Run, request);

        // Plan refusal comes before the always-allowed list, so a trusted write tool is still
        // refused in plan mode.
        if (mode == AgentPermissionMode.Plan && ChangesThings(request.Kind))
            return new ChatToolDecision(ChatToolOutcome.Refuse, request, PlanRefusal);

        // A shell tool is never trusted by name alone, since one name covers every command.
        if (request.Kind != AgentToolKind.Shell && alwaysAllowed.Contains(call.Name))
            return new ChatToolDecision(ChatToolOutcome.AutoApprove, request);

        // The conversation decided this kind of action is expected to proceed.
        if (mode == AgentPermissionMode.Auto
            || (mode == AgentPermissionMode.AcceptEdits && request.Kind == AgentToolKind.Write))
            return new ChatToolDecision(ChatToolOutcome.Run, request);

        // Only calls not settled by the rules above reach the evaluator, and anything but Allow
        // asks the person.
        var context = new AgentToolApprovalContext(_workingDirectory, mode, _provider);
        return _evaluator.Evaluate(request, context) == AgentToolApprovalDecision.AutoApprove
            ? new ChatToolDecision(ChatToolOutcome.AutoApprove, request)
            : new ChatToolDecision(ChatToolOutcome.Ask, request);
    }

    private static bool ChangesThings(AgentToolKind kind) =>
        kind is AgentToolKind.Write or AgentToolKind.Shell;

    /// <summary>
    /// A command that is missing or not a string gives null rather than throwing.
    /// </summary>
    private static string? StringArgument(JsonElement input, string name) =>
        input.ValueKind == JsonValueKind.Object
            && input.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
