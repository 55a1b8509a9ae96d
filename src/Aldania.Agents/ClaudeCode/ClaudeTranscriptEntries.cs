/*
 * Publicly exposes resume replay, handing each transcript record to the internal mapper, which
 * yields one entry per record.
 */
using Aldania.Agents.Conversations;
using Aldania.Agents.Protocols.ClaudeCode;

namespace Aldania.Agents.ClaudeCode;

public static class ClaudeTranscriptEntries
{
    public static IReadOnlyList<AgentEntry> ToEntries(IReadOnlyList<ClaudeTranscriptEntry> entries) =>
        ClaudeEntryMapper.FromTranscript(entries);
}
