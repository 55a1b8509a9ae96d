/*
 * Checks the MCP tool pipeline: the loader scans an assembly for attributed tool classes and
 * builds a JSON schema from each tool's input type, the registry stores tools by exact name, and
 * the invoker binds JSON arguments and runs the tool. Host wires the three from one service
 * provider, so the invoker sees what the registry holds. EchoTool returns its input unless it is
 * told to fail or to wait, which lets each test reach a failure or cancellation path.
 */
using System.Text.Json;
using Aldania.Framework.Infrastructure.Mcp;
using Microsoft.Extensions.DependencyInjection;

namespace Aldania.Framework.Infrastructure.Tests.Mcp;

/// <summary>
/// Text is required and described. Note has no attribute, so it appears in the schema with no
/// description and is not in the required list.
/// </summary>
public sealed class EchoInput
{
    [McpToolInput(Required = true, Description = "What to say.")]
    public string Text { get; set; } = "";

    public string? Note { get; set; }
}

[McpTool(Name = "echo", Description = "Says it back.")]
public sealed class EchoTool : IMcpTool<EchoInput>
{
    public async Task<McpToolResult> ExecuteAsync(EchoInput input, CancellationToken cancellationToken = default)
    {
        // "wait" delays for five seconds with the caller's token, so only a cancellation ends it
        // early.
        await Task.Delay(input.Text == "wait" ? 5000 : 0, cancellationToken);
        if (input.Text == "boom") throw new InvalidOperationException("It broke.");
        return McpToolResult.Text(input.Text + input.Note);
    }
}

public class McpToolTests
{
    static (McpToolRegistry, McpToolInvoker) Host()
    {
        // AddMcpTool registers the services. Tools become visible only when the loader's
        // discovered descriptions are registered in the next steps.
        var services = new ServiceCollection().AddMcpTool<EchoTool>().BuildServiceProvider();
        var registry = services.GetRequiredService<McpToolRegistry>();
        foreach (var tool in services.GetRequiredService<McpToolLoader>().DiscoverTools(typeof(EchoTool).Assembly))
            registry.RegisterTool(tool);
        return (registry, services.GetRequiredService<McpToolInvoker>());
    }

    [Fact]
    public void Loader_describes_tools_with_a_schema_from_the_input_type()
    {
        var (registry, _) = Host();
        var echo = Assert.Single(registry.GetEnabledTools());
        Assert.Equal(("echo", "Says it back.", typeof(EchoTool)), (echo.Name, echo.Description, echo.ToolType));
        // Property names are camel-cased in the schema, and only the attributed property gets a
        // description and a place in "required".
        Assert.Equal("""{"type":"object","properties":{"text":{"type":"string","description":"What to say."},"note":{"type":"string"}},"required":["text"]}""",
            echo.InputSchema!.Value.GetRawText());
        Assert.True(registry.HasTool("echo") && registry.IsToolEnabled("echo"));
        // Tool names are case-sensitive: "Echo" does not match the registered "echo".
        Assert.False(registry.HasTool("Echo") || registry.IsToolEnabled("other"));
        // Registering a description under a name that already exists replaces it, so there is
        // still exactly one tool.
        registry.RegisterTool(echo with { Description = "New." });
        Assert.Equal("New.", Assert.Single(registry.GetEnabledTools()).Description);
    }

    [Theory]
    [InlineData("""{"TEXT":"ab","note":"!"}""", false, "ab!")]
    [InlineData("""{"text":"boom"}""", true, "It broke.")]
    [InlineData("[1]", true, "")]
    public async Task Invoker_runs_the_tool_and_turns_failures_into_error_results(string arguments, bool isError, string text)
    {
        var (_, invoker) = Host();
        var result = await invoker.InvokeAsync("echo", JsonDocument.Parse(arguments).RootElement, default);
        Assert.Equal(isError, result.IsError);
        Assert.Contains(text, Assert.IsType<McpTextContent>(Assert.Single(result.Content)).Text);
    }

    [Fact]
    public async Task Unknown_tools_fail_and_cancellation_propagates()
    {
        var (_, invoker) = Host();
        var unknown = await invoker.InvokeAsync("nope", default, default);
        // An unknown name gives an error result rather than an exception.
        Assert.Equal(McpToolResult.Error("There is no tool named nope.").Content, unknown.Content);
        Assert.True(unknown.IsError);
        // The token fires after 50 ms while the tool waits five seconds. Cancellation is rethrown,
        // not wrapped in an error result.
        using var cancel = new CancellationTokenSource(50);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            invoker.InvokeAsync("echo", JsonDocument.Parse("""{"text":"wait"}""").RootElement, cancel.Token));
    }
}
