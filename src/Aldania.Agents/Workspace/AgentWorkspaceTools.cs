using Microsoft.Extensions.AI;
using Aldania.Agents.Approvals;
using Aldania.Agents.Conversations;
using Aldania.Framework.Infrastructure.Shell;

namespace Aldania.Agents.Workspace;

/// <summary>
/// Offers an agent file tools under a directory, and when given an <see cref="IShellExecutor"/>,
/// command execution there too.
/// </summary>
/// <remarks>
/// Reading tools are marked <see cref="AgentToolKind.Read"/>; writing and running a command require
/// approval.
/// </remarks>
public static class AgentWorkspaceTools
{
    /// <summary>
    /// A cap on how long a search pattern may run, so a hostile pattern cannot burn the process CPU.
    /// </summary>
    internal static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(1);

    /// <summary>Cap on the lines a single read returns.</summary>
    internal const int MaxReadLines = 2000;

    /// <summary>Cap on the bytes a single read returns.</summary>
    internal const int MaxReadBytes = 262_144;

    /// <summary>Cap on a directory listing, because one directory can hold thousands of entries.</summary>
    internal const int MaxListEntries = 500;

    /// <summary>Cap on the matches a single search returns.</summary>
    internal const int MaxMatches = 200;

    /// <summary>Cap on the size of a file a search looks into.</summary>
    internal const int MaxSearchFileBytes = 1_048_576;

    /// <summary>Cap on what an agent may write in a single call.</summary>
    internal const int MaxWriteBytes = 1_048_576;

    /// <summary>
    /// Read-only tools for a persona that may look at a workspace but not touch it.
    /// </summary>
    public static IReadOnlyList<AIFunction> CreateReadOnly(string root)
    {
        // A blank root is rejected here, before any WorkspaceRoot is built from it.
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        var functions = new List<AIFunction>();
        // With no additional directories, the read-only tools reach only this one root.
        functions.AddRange(ReadTools(new WorkspaceRoot(root, additionalDirectories: null)));
        return [.. functions];
    }

    /// <summary>
    /// The tools for a workspace, and for <paramref name="shell"/> when one is given.
    /// </summary>
    /// <remarks>
    /// <paramref name="workingDirectory"/> anchors relative paths and listings and is where a command
    /// begins; <paramref name="additionalDirectories"/> add further roots.
    /// </remarks>
    public static IReadOnlyList<AIFunction> Create(
        string workingDirectory,
        IReadOnlyList<string>? additionalDirectories = null,
        IShellExecutor? shell = null,
        IReadOnlyDictionary<string, string>? environment = null,
        IAgentProcessObserver? processes = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workingDirectory);
        var workspace = new WorkspaceRoot(workingDirectory, additionalDirectories);
        var functions = new List<AIFunction>();

        functions.AddRange(ReadTools(workspace));
        // Writing tools are wrapped so that every call needs approval before it runs. The tool
        // kind is set before wrapping, so the wrapper carries the tagged function.
        functions.Add(Asking(AIFunctionFactory.Create(workspace.WriteFile, "write_file"), AgentToolKind.Write));
        functions.Add(Asking(AIFunctionFactory.Create(workspace.EditFile, "edit_file"), AgentToolKind.Write));

        // run_command is offered only when a shell is given and TryCreate yields a runner.
        // Otherwise the list holds just the file tools.
        if (shell is not null && WorkspaceShell.TryCreate(shell, workspace.Root, environment, processes) is { } run)
        {
            functions.Add(Asking(AIFunctionFactory.Create(run.RunCommandAsync, "run_command"), AgentToolKind.Shell));
        }

        return functions;
    }

    /// <summary>
    /// Read tools are only tagged and never wrapped for approval, so they run without asking.
    /// </summary>
    private static IEnumerable<AIFunction> ReadTools(WorkspaceRoot workspace) =>
        [
            AgentToolKinds.WithKind(AIFunctionFactory.Create(workspace.ReadFile, "read_file"), AgentToolKind.Read),
            AgentToolKinds.WithKind(AIFunctionFactory.Create(workspace.ListFiles, "list_files"), AgentToolKind.Read),
            AgentToolKinds.WithKind(AIFunctionFactory.Create(workspace.SearchFiles, "search_files"), AgentToolKind.Read),
        ];

    /// <summary>
    /// Each approval-wrapped tool is tagged with its kind first, so the kind stays on the inner
    /// function.
    /// </summary>
    private static AIFunction Asking(AIFunction function, AgentToolKind kind)
        => new ApprovalRequiredAIFunction(AgentToolKinds.WithKind(function, kind));
}
