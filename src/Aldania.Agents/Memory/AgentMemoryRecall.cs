/*
 * Builds the shared memory section of a turn's prompt. It first checks the request. It then
 * renders the user scope and, only when a working directory is given, the repository scope, and
 * drops any scope with no memories. The result is empty only when nothing was recalled and the
 * turn cannot save. Otherwise the instructions from the prompt source come first and each scope
 * follows, separated by blank lines.
 */
using System.Text;

using Aldania.Agents.Prompts;
using Aldania.Agents.Workspace;

namespace Aldania.Agents.Memory;

internal sealed class AgentMemoryRecall(
    IAgentMemoryStores stores,
    IPromptSource prompts,
    AgentMemoryOptions options) : IAgentMemoryRecall
{
    const string DirectoryToken = "{directory}";

    public async Task<string> RenderAsync(
        AgentMemoryRequest request,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var hasDirectory = !string.IsNullOrWhiteSpace(request.WorkingDirectory);
        // Saving needs the directory because the instructions embed it for the agent to pass back
        // to the tools. Recall alone does not need it.
        if (request.CanSave && !hasDirectory)
        {
            throw new ArgumentException(
                "Saving needs the working directory, which the instructions "
                + "give the agent to pass back.", nameof(request));
        }

        var scopes = new List<string>();
        if ((request.Scopes & AgentMemoryScopes.User) != 0)
        {
            scopes.Add(await ScopeAsync(
                "About the person", stores.User, ct));
        }
        // Without a directory, the repository scope is skipped rather than refused.
        if ((request.Scopes & AgentMemoryScopes.Repository) != 0 && hasDirectory)
        {
            scopes.Add(await ScopeAsync(
                "About this repository",
                stores.ForDirectory(request.WorkingDirectory!),
                ct));
        }
        // ScopeAsync returns an empty string for a scope with no memories, so removing those keeps
        // an empty heading out.
        scopes.RemoveAll(static scope => scope.Length == 0);

        if (scopes.Count == 0 && !request.CanSave)
        {
            return string.Empty;
        }

        var text = new StringBuilder("## Shared memory\n\n");
        text.Append(await InstructionsAsync(request, ct));
        foreach (var scope in scopes)
        {
            text.Append("\n\n").Append(scope);
        }
        return text.ToString();
    }

    async Task<string> InstructionsAsync(AgentMemoryRequest request, CancellationToken ct)
    {
        var text = (await prompts.GetAsync(EmbeddedPromptSource.MemoryInstructions, ct))
            .Replace("\r\n", "\n");
        if (request.CanSave)
        {
            // The path is made absolute because the tools refuse a directory that is not fully
            // qualified.
            var directory = Path.GetFullPath(request.WorkingDirectory!);
            return text.Replace(DirectoryToken, directory,
                StringComparison.Ordinal);
        }
        // When the turn cannot save, only the text before the first blank line is kept, so the
        // save rules after it are dropped. Text without a blank line is kept whole.
        var forScopes = text.IndexOf("\n\n", StringComparison.Ordinal);
        return forScopes < 0 ? text : text[..forScopes];
    }

    async Task<string> ScopeAsync(
        string title,
        IAgentMemoryStore store,
        CancellationToken ct)
    {
        var memories = await store.ListAsync(ct);
        if (memories.Count == 0)
        {
            return string.Empty;
        }

        var section = new StringBuilder("### ").Append(title);
        var used = 0;
        var withheld = new List<string>();
        foreach (var memory in memories)
        {
            var size = Utf8Text.ByteCount(memory.Content);
            // Once one memory is withheld, every later one is withheld too, even a smaller one.
            // For example, with a budget of 8192 and sizes 5000, 4000 and 100, the first is shown,
            // the second would reach 9000, and the third is withheld as well.
            if (withheld.Count > 0 || used + size > options.ScopeBudgetBytes)
            {
                withheld.Add(memory.Name);
                continue;
            }
            used += size;
            section.Append("\n\n#### ").Append(memory.Name)
                .Append("\n\n").Append(memory.Content);
        }
        if (withheld.Count > 0)
        {
            section.Append("\n\n").Append(withheld.Count)
                .Append(withheld.Count == 1
                    ? " older memory did not fit: "
                    : " older memories did not fit: ")
                .Append(string.Join(", ", withheld)).Append('.');
        }
        return section.ToString();
    }
}
