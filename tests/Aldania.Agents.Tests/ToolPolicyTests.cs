/*
 * Checks three things: the kind and approval flag each workspace and host tool carries, the chat
 * tool policy's decision for each permission mode, trust set and evaluator answer, and which tools
 * plan mode offers. An evaluator that always returns the row's decision lets each theory row fix
 * that input.
 */
using Aldania.Agents.Approvals;
using Aldania.Agents.ChatClients;
using Aldania.Agents.Conversations;
using Aldania.Agents.Mcp;
using Aldania.Agents.Models;
using Aldania.Agents.Workspace;
using Aldania.Framework.Infrastructure.Mcp;
using Aldania.Framework.Infrastructure.Shell;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;

namespace Aldania.Agents.Tests;

public class ToolPolicyTests
{
    sealed class Evaluator(AgentToolApprovalDecision decision) : IAgentToolApprovalEvaluator
    {
        public AgentToolApprovalDecision Evaluate(AgentToolRequest request, AgentToolApprovalContext context) => decision;
    }

    /// <summary>
    /// Formats each tool as name:kind with a ? when the tool can ask for approval, so one string
    /// captures the whole set in order.
    /// </summary>
    static string Describe(IEnumerable<AIFunction> tools) => string.Join(",", tools.Select(tool =>
        $"{tool.Name}:{AgentToolKinds.KindOf(tool)}{(AgentToolKinds.CanAsk(tool) ? "?" : "")}"));

    [Fact]
    public void Workspace_and_host_tools_carry_their_kinds_and_approval()
    {
        // Write and shell tools can ask and read tools cannot; run_command appears only when a
        // shell executor is given.
        Assert.Equal("read_file:Read,list_files:Read,search_files:Read,write_file:Write?,edit_file:Write?,run_command:Shell?",
            Describe(AgentWorkspaceTools.Create("/tmp", shell: new ProcessShellExecutor())));
        Assert.Equal("read_file:Read,list_files:Read,search_files:Read,write_file:Write?,edit_file:Write?",
            Describe(AgentWorkspaceTools.Create("/tmp")));
        Assert.Equal("read_file:Read,list_files:Read,search_files:Read", Describe(AgentWorkspaceTools.CreateReadOnly("/tmp")));

        var registry = new McpToolRegistry();
        registry.RegisterTool(new McpToolDescriptor("remember", "Saves.", null, typeof(object)));
        var invoker = new McpToolInvoker(registry, new ServiceCollection().BuildServiceProvider());
        // A host tool from the MCP registry can ask unless the predicate returns false for it.
        Assert.Equal("remember:Host?", Describe(FrameworkMcpTools.Create(registry, invoker)));
        Assert.Equal("remember:Host", Describe(FrameworkMcpTools.Create(registry, invoker, _ => false)));
    }

    /// <summary>
    /// Plan mode runs reads and refuses writes even when they are trusted and auto-approved. In
    /// default mode trust auto-approves write_file but run_command still asks, and only the
    /// evaluator's AutoApprove skips asking for it. Accept-edits mode runs writes but asks for
    /// commands, auto mode runs commands, and an unknown tool runs.
    /// </summary>
    [Theory]
    [InlineData("read_file", AgentPermissionMode.Plan, false, AgentToolApprovalDecision.RequireManualApproval, "Run")]
    [InlineData("write_file", AgentPermissionMode.Plan, true, AgentToolApprovalDecision.AutoApprove, "Refuse")]
    [InlineData("write_file", AgentPermissionMode.Default, true, AgentToolApprovalDecision.RequireManualApproval, "AutoApprove")]
    [InlineData("run_command", AgentPermissionMode.Default, true, AgentToolApprovalDecision.RequireManualApproval, "Ask")]
    [InlineData("run_command", AgentPermissionMode.Default, false, AgentToolApprovalDecision.AutoApprove, "AutoApprove")]
    [InlineData("write_file", AgentPermissionMode.Default, false, AgentToolApprovalDecision.RequireManualApproval, "Ask")]
    [InlineData("write_file", AgentPermissionMode.AcceptEdits, false, AgentToolApprovalDecision.RequireManualApproval, "Run")]
    [InlineData("run_command", AgentPermissionMode.AcceptEdits, false, AgentToolApprovalDecision.RequireManualApproval, "Ask")]
    [InlineData("run_command", AgentPermissionMode.Auto, false, AgentToolApprovalDecision.RequireManualApproval, "Run")]
    [InlineData("unknown", AgentPermissionMode.Plan, false, AgentToolApprovalDecision.RequireManualApproval, "Run")]
    public void Chat_policy_decides_by_mode_trust_and_evaluator(string tool, AgentPermissionMode mode, bool trusted,
        AgentToolApprovalDecision evaluator, string expected)
    {
        var policy = new ChatToolPolicy(AgentWorkspaceTools.Create("/tmp", shell: new ProcessShellExecutor()),
            new Evaluator(evaluator), "/tmp", AgentModelProvider.OpenAI);
        var call = new FunctionCallContent("c1", tool, new Dictionary<string, object?> { ["command"] = "ls" });
        // The trusted set holds tool names, and a row's tool is in it only when trusted is true.
        var decision = policy.Decide(call, mode, trusted ? new HashSet<string> { tool } : new HashSet<string>());
        Assert.Equal(expected, decision.Outcome.ToString());
        // The request carries the command argument only for run_command, even though every call
        // here passes one.
        Assert.Equal(tool == "run_command" ? "ls" : null, decision.Request.Command);
    }

    [Fact]
    public void Plan_mode_hides_tools_that_change_things()
    {
        var policy = new ChatToolPolicy(AgentWorkspaceTools.Create("/tmp", shell: new ProcessShellExecutor()),
            new AskAlwaysToolApprovalEvaluator(), "/tmp", AgentModelProvider.Local);
        // Plan mode keeps only the three read tools; default mode keeps all six.
        Assert.Equal("read_file,list_files,search_files", string.Join(",", policy.ToolsFor(AgentPermissionMode.Plan)!.Select(t => t.Name)));
        Assert.Equal(6, policy.ToolsFor(AgentPermissionMode.Default)!.Count);
        // A policy with no tools gives null rather than an empty list.
        Assert.Null(new ChatToolPolicy([], new AskAlwaysToolApprovalEvaluator(), "/tmp", AgentModelProvider.Local).ToolsFor(AgentPermissionMode.Default));
    }
}
