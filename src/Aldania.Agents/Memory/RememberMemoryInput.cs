/*
 * Carries the remember tool's arguments. Every property except Directory is marked required.
 */
using Aldania.Framework.Infrastructure.Mcp;

namespace Aldania.Agents.Memory;

/// <summary>
/// Input shape for the remember tool.
/// </summary>
public sealed class RememberMemoryInput
{
    [McpToolInput(Required = true, Description =
        "\"user\" for how the person works everywhere, or "
        + "\"repository\" for this codebase.")]
    public string Scope { get; set; } = string.Empty;

    /// <summary>
    /// When this is blank, the repository scope is refused. It must also be the absolute path of an
    /// existing folder.
    /// </summary>
    [McpToolInput(Description =
        "The working directory named in the shared memory section. "
        + "Required for the repository scope.")]
    public string? Directory { get; set; }

    /// <summary>
    /// The store checks the name: lowercase words or digits joined by single hyphens, within the
    /// maximum length. A name already saved in that scope is overwritten.
    /// </summary>
    [McpToolInput(Required = true, Description =
        "Lowercase words joined by hyphens, such as "
        + "small-commits. Saving under an existing name replaces it.")]
    public string Name { get; set; } = string.Empty;

    [McpToolInput(Required = true, Description =
        "One line saying what the memory is about.")]
    public string Description { get; set; } = string.Empty;

    [McpToolInput(Required = true, Description =
        "The memory itself, in Markdown.")]
    public string Content { get; set; } = string.Empty;
}
