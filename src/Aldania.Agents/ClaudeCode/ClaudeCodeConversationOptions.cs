using Aldania.Agents.Conversations;
using Aldania.Agents.Mcp;
using Aldania.Agents.Models;

namespace Aldania.Agents.ClaudeCode;

/// <summary>
/// The CLI coding agent's settings for one conversation, handed to the provider as the
/// opaque settings of <see cref="ProviderConversationOptions"/>: a working directory,
/// the permission stance (the Safe/Balanced/Full picker values), and optionally a
/// model, a resume id, an extra system-prompt appendix, prior entries to replay and MCP
/// servers.
/// <para>
/// Safety rides <c>--allowedTools</c>/<c>--disallowedTools</c> (project-context
/// <c>mcp__{server}</c> patterns) and never <c>--add-dir</c> for project context: the
/// flag also ratifies <c>.claude/settings.json</c> dangers, so project-context servers
/// (<c>.mcp.json</c>) launch only with an explicit allow — see
/// <see cref="McpProjectServerPolicy"/>.
/// </para>
/// </summary>
/// <param name="WorkingDirectory">The project folder — the command's working directory and
/// the permission reference tree.</param>
/// <param name="PermissionMode">The conversation mode.</param>
/// <param name="Model">The model preference (null = the CLI's default, the right choice
/// for the hosted-plan majority), sent as <c>--model &lt;id&gt;</c>.</param>
/// <param name="ResumeSessionId">The CLI session id to reconnect to
/// (<c>--resume &lt;id&gt;</c>).</param>
/// <param name="SystemPromptAppendix">Extra system-prompt text for every turn of the
/// conversation (sent on <c>--continue</c>/<c>--resume</c> too — the flag is
/// per-process). Used in two places, both already in the transcript: the
/// <c>/remember</c> memory directive and the inherit note that carries a conversation
/// across a provider switch.</param>
/// <param name="PriorEntries">Transcript entries to replay into a <i>fresh</i> session
/// (<see cref="AgentProvider.FreshSubmission"/>) so the agent keeps continuity after a
/// mode switch — the entries before the trailing user entry, which travels separately
/// as the submission. Never sent alongside <see cref="ResumeSessionId"/> (the transcript
/// is already loaded); a provider that already holds prior turns replays none.</param>
/// <param name="McpServers">The conversation's ready MCP servers (Bearer tokens already
/// resolved) — merged with the CLI's own project/user servers into one
/// <c>--mcp-config</c> file. Empty = no file (a standing menu never switches MCP).</param>
/// <param name="ConversationId">The conversation id — the configured servers reachable
/// from the browser run on a fixed <c>127.0.0.1</c> port derived from it, so the
/// provider can say where each was started.</param>
/// <param name="Effort">The conversation's reasoning-effort choice — sent as
/// <c>--effort &lt;level&gt;</c>.</param>
/// <param name="MaxBudgetUsd">Optional per-session spend cap in US dollars — sent as
/// <c>--max-budget-usd &lt;amount&gt;</c> (print mode stops a turn when its cost exceeds
/// it; null = no cap, and <see cref="double.NaN"/> is treated as no cap).</param>
/// <param name="AdditionalDirectories">Extra folders to index and grant access to
/// besides <see cref="WorkingDirectory"/> — one <c>--add-dir &lt;path&gt;</c> per entry
/// (the documented multi-root mechanism for the folder picker's additional folders).
/// Empty sends no flags.</param>
/// <param name="Environment">Extra environment variables overlaid onto every command the
/// agent runs; empty or null leaves the environment untouched.</param>
/// <param name="HostServerName">The in-process host server's settings name so the host
/// tools can be allowed without it (MCP-servers UI slice) — see
/// <see cref="AgentClaudeCode.BuildPermissions"/>.</param>
/// <param name="StrictMcpConfig">Whether only the configured MCP servers count — the
/// CLI's own user, project and discovered servers are then ignored.</param>
public sealed record ClaudeCodeConversationOptions(
    string WorkingDirectory,
    AgentPermissionMode PermissionMode,
    AgentModel? Model = null,
    string? ResumeSessionId = null,
    string? SystemPromptAppendix = null,
    IReadOnlyList<AgentEntry>? PriorEntries = null,
    IReadOnlyList<AgentMcpServer>? McpServers = null,
    Guid? ConversationId = null,
    AgentEffort? Effort = null,
    double? MaxBudgetUsd = null,
    IReadOnlyList<string>? AdditionalDirectories = null,
    IReadOnlyDictionary<string, string>? Environment = null,
    string? HostServerName = null,
    bool StrictMcpConfig = false);
