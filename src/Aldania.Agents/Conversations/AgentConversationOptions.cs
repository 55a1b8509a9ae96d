/*
 * Holds the settings for an agent conversation: the model, working directory and permission mode
 * are required, and every other setting is optional.
 */
using System.Collections.Generic;
using Aldania.Agents.Mcp;
using Aldania.Agents.Memory;
using Aldania.Agents.Models;

namespace Aldania.Agents.Conversations;

/// <summary>
/// Optional lists, maps and ids default to null rather than empty, Memory defaults to None and
/// StrictMcpConfig to false.
/// </summary>
public sealed record AgentConversationOptions(
    AgentModel Model,
    string WorkingDirectory,
    AgentPermissionMode PermissionMode,
    AgentEffort? Effort = null,
    string? SystemPromptAppendix = null,
    IReadOnlyList<AgentEntry>? PriorEntries = null,
    string? ResumeSessionId = null,
    Guid? ConversationId = null,
    IReadOnlyList<string>? AdditionalDirectories = null,
    AgentHostTools? HostTools = null,
    IReadOnlyList<string>? InstructionFiles = null,
    AgentMemoryScopes Memory = AgentMemoryScopes.None,
    IReadOnlyDictionary<string, string>? Environment = null,
    IReadOnlyList<AgentMcpServer>? McpServers = null,
    bool StrictMcpConfig = false);
