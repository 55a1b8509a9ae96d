namespace Aldania.Agents.Protocols.Processes;

/// <summary>A started CLI process; stays valid after the process is disposed.</summary>
public sealed record CliProcessInfo(int ProcessId, DateTimeOffset StartedAt);
