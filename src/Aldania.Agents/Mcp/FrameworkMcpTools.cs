/*
 * Adapts the framework MCP tool registry into Microsoft.Extensions.AI functions an agent can call.
 * Create wraps each enabled descriptor in FrameworkMcpFunction, tags it as a host tool, and by
 * default wraps it again in ApprovalRequiredAIFunction. When invoked, FrameworkMcpFunction
 * serializes the arguments to JSON and sends them through the shared invoker under the tool's
 * name. It then joins the text parts of the result, and throws FrameworkMcpToolException when the
 * result is flagged as an error.
 */
using System.Text.Json;
using Microsoft.Extensions.AI;
using Aldania.Agents.Approvals;
using Aldania.Framework.Infrastructure.Mcp;

namespace Aldania.Agents.Mcp;

/// <summary>
/// Exposes framework MCP tools as Microsoft.Extensions.AI functions.
/// </summary>
public static class FrameworkMcpTools
{
    /// <summary>
    /// Wraps every enabled tool in the registry, calling back through the invoker. Tools for which
    /// <paramref name="requiresApproval"/> returns true (the default, for every tool) are wrapped so
    /// the agent pauses for confirmation before the call.
    /// </summary>
    public static IReadOnlyList<AIFunction> Create(
        McpToolRegistry registry,
        McpToolInvoker invoker,
        Func<McpToolDescriptor, bool>? requiresApproval = null)
    {
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(invoker);

        var functions = new List<AIFunction>();
        // requiresApproval is asked once per descriptor when the functions are built, not on each
        // call. A null delegate makes every tool require approval.
        functions.AddRange(registry.GetEnabledTools().Select(descriptor =>
        {
            AIFunction function = new FrameworkMcpFunction(descriptor, invoker);
            // The kind is set on the inner function before any approval wrapping is applied.
            function = function.WithKind(AgentToolKind.Host);
            return (requiresApproval?.Invoke(descriptor) ?? true)
                ? new ApprovalRequiredAIFunction(function)
                : function;
        }));
        return functions.AsReadOnly();
    }
}

internal sealed class FrameworkMcpFunction : AIFunction
{
    /// <summary>
    /// Used when a descriptor has no input schema: an object with no properties, so the tool is
    /// described as taking no arguments.
    /// </summary>
    private static readonly JsonElement EmptySchema = JsonSerializer.SerializeToElement(new
    {
        type = "object",
        properties = new { },
    });

    private readonly McpToolDescriptor _descriptor;
    private readonly McpToolInvoker _invoker;

    public FrameworkMcpFunction(McpToolDescriptor descriptor, McpToolInvoker invoker)
    {
        _descriptor = descriptor;
        _invoker = invoker;
        // Serialized once here into a JsonElement, so later changes to the descriptor's schema
        // object do not alter the advertised schema.
        JsonSchema = descriptor.InputSchema is null
            ? EmptySchema
            : JsonSerializer.SerializeToElement(descriptor.InputSchema, AIJsonUtilities.DefaultOptions);
    }

    public override string Name => _descriptor.Name;

    public override string Description => _descriptor.Description;

    public override JsonElement JsonSchema { get; }

    protected override async ValueTask<object?> InvokeCoreAsync(AIFunctionArguments arguments, CancellationToken cancellationToken)
    {
        // The arguments are serialized as a plain dictionary, producing a single JSON object keyed
        // by argument name.
        var serialized = JsonSerializer.SerializeToElement((IDictionary<string, object?>)arguments, AIJsonUtilities.DefaultOptions);
        var result = await _invoker.InvokeAsync(Name, serialized, cancellationToken);

        // Only text content is kept and other content kinds are dropped. Example: text parts 'a'
        // and 'b' give "a\nb", and no text parts give an empty string.
        var text = string.Join("\n", result.Content.OfType<McpTextContent>().Select(c => c.Text));
        if (result.IsError)
        {
            // Throwing instead of returning makes the caller see a failure rather than an ordinary
            // result, with the joined text as the message.
            throw new FrameworkMcpToolException(text);
        }

        return text;
    }
}

internal sealed class FrameworkMcpToolException : Exception
{
    public FrameworkMcpToolException(string message)
        : base(message)
    {
    }
}
