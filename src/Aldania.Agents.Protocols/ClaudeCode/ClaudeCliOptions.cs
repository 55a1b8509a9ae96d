using Aldania.Agents.Protocols.Mcp;

namespace Aldania.Agents.Protocols.ClaudeCode;

/// <summary>
/// Launch configuration for a Claude Code CLI session — history, files and resumption stay inside the CLI.
/// </summary>
/// <param name="WorkingDirectory">The directory Claude Code runs in.</param>
/// <param name="PermissionMode">How much the session is allowed to do unprompted.</param>
/// <param name="ModelId">Model to run, e.g. <c>sonnet</c>; null uses Claude Code's own default.</param>
/// <param name="ResumeSessionId">Claude Code session to carry on, as reported when that session started.</param>
/// <param name="AdditionalArguments">Extra arguments appended verbatim, for anything not surfaced above.</param>
/// <param name="CliPath">
/// The command to run. When null, <c>claude</c> is resolved from the PATH and, on Windows, from the folder the native installer puts the binary in - <c>%USERPROFILE%\.local\bin</c>. A command script from an npm install may be named here; since CreateProcess cannot start one, its real binary under <c>node_modules\@anthropic-ai\claude-code\bin\claude.exe</c> is what runs.
/// </param>
/// <param name="SystemPromptAppendix">
/// Context appended to Claude Code's own system prompt rather than sent as a user message, so it shapes the whole session without masquerading as something the user asked.
/// </param>
/// <param name="McpServers">
/// MCP servers this session calls, as structured definitions.
/// </param>
/// <param name="Effort">
/// Reasoning effort. When null, Claude Code uses the effort it already has configured.
/// </param>
/// <param name="MaxBudgetUsd">
/// Spending cap for the session, in US dollars, enforced by the CLI across the whole session.
/// </param>
/// <param name="AdditionalDirectories">
/// Directories the session may read and write beyond its working directory - sibling projects, repositories the work spans, a shared knowledge base.
/// </param>
/// <param name="Environment">
/// Environment variables for the CLI process, for settings the adapter has no dedicated option for.
/// </param>
/// <param name="StrictMcpConfig">
/// Lets Claude Code use <i>only</i> the MCP servers in <see cref="McpServers"/>, ignoring whatever is configured in the user's own settings. Off by default, which adds to the user's configuration instead.
/// </param>
public sealed record ClaudeCliOptions(
    string WorkingDirectory,
    ClaudePermissionMode PermissionMode,
    string? ModelId = null,
    string? ResumeSessionId = null,
    IReadOnlyList<string>? AdditionalArguments = null,
    string? CliPath = null,
    string? SystemPromptAppendix = null,
    IReadOnlyList<McpServerDefinition>? McpServers = null,
    string? Effort = null,
    double? MaxBudgetUsd = null,
    IReadOnlyList<string>? AdditionalDirectories = null,
    IReadOnlyDictionary<string, string>? Environment = null,
    bool StrictMcpConfig = false);
