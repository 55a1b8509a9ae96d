using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;

namespace Aldania.Framework.Infrastructure.Mcp;

/// <summary>
/// Calls a registered tool by name: resolves its class from the services, reads the arguments into its input type
/// (names compared case-insensitively) and runs it. Failures other than cancellation come back as error results.
/// </summary>
public sealed class McpToolInvoker(McpToolRegistry registry, IServiceProvider services)
{
    private static readonly JsonSerializerOptions InputOptions = new(JsonSerializerDefaults.Web);

    public async Task<McpToolResult> InvokeAsync(string toolName, JsonElement arguments, CancellationToken ct)
    {
        if (registry.Find(toolName) is not { } descriptor || McpToolLoader.InputTypeOf(descriptor.ToolType) is not { } inputType)
        {
            return McpToolResult.Error($"There is no tool named {toolName}.");
        }

        try
        {
            var input = arguments.Deserialize(inputType, InputOptions);
            var tool = services.GetRequiredService(descriptor.ToolType);
            var execute = typeof(IMcpTool<>).MakeGenericType(inputType).GetMethod(nameof(IMcpTool<object>.ExecuteAsync))!;
            return await (Task<McpToolResult>)execute.Invoke(tool, BindingFlags.DoNotWrapExceptions, null, [input, ct], null)!;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return McpToolResult.Error(ex.Message);
        }
    }
}
