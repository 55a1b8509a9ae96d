using System.Text;

using Aldania.Agents.Workspace;

namespace Aldania.Agents.Memory;

/// <summary>
/// The store where memories are files: <c>.md</c> documents named with
/// their name, each holding a description line, a blank line and the
/// content. Files rather than rows, so a memory can be read, searched
/// and removed like any other file.
/// </summary>
internal sealed class FileAgentMemoryStore(
    string folder,
    AgentMemoryOptions options) : IAgentMemoryStore
{
    /// <summary>
    /// With delays of 10 &lt;&lt; attempt, five retries wait 10, 20, 40, 80 and 160 ms, about 310
    /// ms in all, before the sixth failure propagates.
    /// </summary>
    const int ReplaceRetries = 5;

    static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// The scope's folder. A folder that does not exist lists as empty, so
    /// a scope that was never written to costs one directory probe.
    /// </summary>
    internal string Folder => folder;

    public async Task<IReadOnlyList<AgentMemory>> ListAsync(
        CancellationToken ct = default)
    {
        List<string> names;
        try
        {
            // Unreadable folders list as empty, so recall never fails because of the disk.
            names = Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder, "*" + AgentMemoryFile.Extension, SearchOption.TopDirectoryOnly)
                    .ToList()
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
        var realFolder = FolderConfinement.RealRoot(folder);
        var memories = new List<AgentMemory>();
        foreach (var path in names)
        {
            var memory = await AgentMemoryFile.ReadAsync(
                realFolder, path, options.MemoryBudgetBytes, ct);
            if (memory is not null)
            {
                memories.Add(memory);
            }
        }
        // Newest first, because recall withholds from the tail; the ordinal name order makes equal
        // timestamps deterministic.
        return [.. memories
            .OrderByDescending(static memory => memory.Updated)
            .ThenBy(static memory => memory.Name, StringComparer.Ordinal)];
    }

    public async Task<AgentMemorySaveResult> SaveAsync(
        string name,
        string description,
        string content,
        CancellationToken ct = default)
    {
        // Trimmed before validation and sizing, so the limits apply to exactly what gets stored.
        description = description.Trim();
        content = content.Trim();
        if (Problem(name, description, content) is { } problem)
        {
            return AgentMemorySaveResult.Refused(problem);
        }

        // The memory being replaced is left out of the sum, so a replacement is only charged for
        // its new size.
        var others = (await ListAsync(ct)).Where(memory => memory.Name != name).ToList();
        var size = Utf8Text.ByteCount(content);
        // Because this sums only the memories the list can read, and limits are checked here
        // rather than on disk, the real folder may hold more than the budget.
        if (others.Sum(memory => Utf8Text.ByteCount(memory.Content)) + size
            > options.ScopeBudgetBytes)
        {
            return AgentMemorySaveResult.Refused(Full(others, size));
        }

        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, name + AgentMemoryFile.Extension);
        // Checked before the move, so a concurrent save of the same name can report Saved when it
        // actually replaced.
        var replacing = File.Exists(target);
        // Written whole and moved into place, so recall never reads half a
        // memory. The temporary name carries no .md, so a listing that
        // races the write never sees it.
        var temporary = Path.Combine(folder, $".{name}.{Guid.NewGuid():N}.tmp");
        try
        {
            await File.WriteAllTextAsync(temporary,
                AgentMemoryFile.Format(name, description, content), Utf8NoBom, ct);
            await ReplaceAsync(temporary, target, ct);
        }
        catch
        {
            TryDelete(temporary);
            throw;
        }
        return replacing ? AgentMemorySaveResult.Replaced : AgentMemorySaveResult.Saved;
    }

    public Task<bool> DeleteAsync(string name, CancellationToken ct = default)
    {
        // The name rule is checked before any path is built, so a name such as "../x" can never
        // reach a file outside the folder.
        if (!AgentMemoryFile.IsValidName(name))
        {
            return Task.FromResult(false);
        }
        var path = Path.Combine(folder, name + AgentMemoryFile.Extension);
        if (!File.Exists(path))
        {
            return Task.FromResult(false);
        }
        File.Delete(path);
        return Task.FromResult(true);
    }

    string? Problem(string name, string description, string content)
    {
        if (!AgentMemoryFile.IsValidName(name))
        {
            return $"\"{name}\" is not a memory name. Use lowercase words or "
                + "digits joined by single hyphens, at most "
                + $"{AgentMemoryFile.MaxNameLength} characters, such as "
                + "small-commits.";
        }
        if (description.Length == 0)
        {
            return "The description is empty. Give one line saying what the "
                + "memory is about.";
        }
        if (description.Contains('\n') || description.Contains('\r'))
        {
            return "The description must be one line.";
        }
        // The limit counts UTF-16 characters, not bytes as the content limit does.
        if (description.Length > AgentMemoryFile.MaxDescriptionLength)
        {
            return $"The description is {description.Length} characters; the most "
                + $"is {AgentMemoryFile.MaxDescriptionLength}.";
        }
        if (content.Length == 0)
        {
            return "The memory is empty.";
        }
        // Counted in UTF-8 bytes, matching what the file and the turn carry, so a multi-byte
        // script reaches the limit in fewer characters.
        var size = Utf8Text.ByteCount(content);
        return size > options.MemoryBudgetBytes
            ? $"The memory is {size} bytes; the most is "
                + $"{options.MemoryBudgetBytes}. Shorten it, or split it into "
                + "two memories."
            : null;
    }

    string Full(IReadOnlyList<AgentMemory> others, int size)
    {
        var details = new StringBuilder(
            $"Saving this memory ({size} bytes) would take this scope over "
            + $"{options.ScopeBudgetBytes} bytes. Replace or forget one of these "
            + "first:");
        foreach (var other in others)
        {
            details.Append("\n- ").Append(other.Name)
                .Append(" (").Append(Utf8Text.ByteCount(other.Content))
                .Append(" bytes): ").Append(other.Description);
        }
        return details.ToString();
    }

    /// <summary>
    /// Retries while a reader holds the file.
    /// </summary>
    static async Task ReplaceAsync(string source, string target, CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // Moving with overwrite replaces the target in one step, so readers see either the
                // old memory or the new one.
                File.Move(source, target, overwrite: true);
                return;
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException)
                && attempt < ReplaceRetries)
            {
                // Cancellation during the wait throws from here, and the caller then deletes the
                // temporary file.
                await Task.Delay(TimeSpan.FromMilliseconds(10 << attempt), ct);
            }
        }
    }

    static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An orphaned temporary name matches no memory and is never
            // listed, so leaving it behind is invisible.
        }
    }
}
