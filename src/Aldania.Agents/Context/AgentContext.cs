namespace Aldania.Agents.Context;

/// <summary>
/// One section of an <see cref="AgentContext"/>: a title and its markdown body.
/// </summary>
public sealed record AgentContextSection(
    string Title,
    string Markdown);

/// <summary>
/// Accumulated application awareness for one assembled turn — the ordered
/// sections produced for the turn.
/// </summary>
public sealed record AgentContext(IReadOnlyList<AgentContextSection> Sections)
{
    /// <summary>The empty context, with no sections.</summary>
    public static AgentContext Empty { get; } = new([]);
}
