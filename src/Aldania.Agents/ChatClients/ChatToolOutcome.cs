/*
 * Lists four possible outcomes for a tool call in chat conversations.
 */
namespace Aldania.Agents.ChatClients;

internal enum ChatToolOutcome
{
    Run,
    AutoApprove,
    Refuse,
    Ask,
}
