/*
 * Holds cost, turn and token totals; Zero sets all four to zero.
 */
namespace Aldania.Agents.Conversations;

public sealed record AgentUsage(
    double CostUsd,
    int Turns,
    long InputTokens,
    long OutputTokens)
{
    public static AgentUsage Zero { get; } = new(0, 0, 0, 0);
}
