namespace Aldania.Agents.Conversations;

/// <summary>
/// A background task the model started in a run.
/// </summary>
public sealed record AgentBackgroundTask(string Id, AgentBackgroundTaskKind Kind, string Description);
