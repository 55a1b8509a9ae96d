namespace Aldania.Framework.Infrastructure.Mcp;

/// <summary>
/// Marks a class implementing <see cref="IMcpTool{TInput}"/> as an MCP tool and names it.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class McpToolAttribute : Attribute
{
    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;
}

/// <summary>
/// Describes one property of a tool's input in the generated schema.
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = false)]
public sealed class McpToolInputAttribute : Attribute
{
    public bool Required { get; set; }

    public string Description { get; set; } = string.Empty;
}

/// <summary>
/// A tool the host exposes; the invoker deserializes the call's arguments into <typeparamref name="TInput"/>.
/// </summary>
public interface IMcpTool<TInput>
{
    Task<McpToolResult> ExecuteAsync(TInput input, CancellationToken cancellationToken = default);
}

public abstract record McpContent;

public sealed record McpTextContent(string Text) : McpContent;

/// <summary>
/// What a tool call returns; an error result carries its message as text.
/// </summary>
public sealed record McpToolResult(IReadOnlyList<McpContent> Content, bool IsError)
{
    public static McpToolResult Text(string text) => new([new McpTextContent(text)], false);

    public static McpToolResult Error(string message) => new([new McpTextContent(message)], true);
}
