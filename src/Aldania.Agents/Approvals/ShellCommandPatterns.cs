using ShellSyntaxTree;

namespace Aldania.Agents.Approvals;

/// <summary>
/// The user's always-allow verb patterns: one pattern per line, whitespace-tokenized. A command matches when every
/// command occurrence in it is complete and its leading words begin with some pattern's words, compared
/// case-insensitively. Redirects are allowed only as descriptor duplicates or to and from the null device.
///
/// Commands the syntax tree cannot account for — anything that does not parse completely or carries an unusual control
/// character — never match a pattern.
/// </summary>
public sealed class ShellCommandPatterns
{
    /// <summary>
    /// Programs that run other code, so a pattern naming them would allow arbitrary commands;
    /// IsRunner keeps them out of suggestions.
    /// </summary>
    private static readonly HashSet<string> Runners = new(StringComparer.OrdinalIgnoreCase)
    {
        // Shells.
        "bash", "sh", "zsh", "dash", "ksh", "csh", "tcsh", "fish", "pwsh", "powershell", "cmd", "busybox",
        // Interpreters and engines.
        "python", "node", "nodejs", "deno", "bun", "ruby", "perl", "php", "osascript",
        // Shell builtins that run their arguments, and GNU coreutils forms that do the same where they are external.
        "eval", "exec", "source", ".", "command", "builtin", "env", "nohup", "time", "timeout", "gtimeout", "stdbuf",
        "setsid", "xargs",
        // Privilege elevation, scheduling, watching, remote execution.
        "sudo", "doas", "nice", "watch", "ssh",
        // Package runners: they fetch and run a remote package, so their verb cannot speak for what executes.
        "npx", "bunx", "pnpx", "uvx", "pipx",
    };

    /// <summary>
    /// Trailing digits and dots are trimmed so versioned names such as python3.12 still count as
    /// runners.
    /// </summary>
    private static readonly char[] VersionSuffix = ['0', '1', '2', '3', '4', '5', '6', '7', '8', '9', '.'];

    private const string NullDevice = "/dev/null";

    private readonly IReadOnlyList<IReadOnlyList<string>> _patterns;

    public ShellCommandPatterns(string patterns) : this(ReadLines(patterns)) { }

    private ShellCommandPatterns(IReadOnlyList<IReadOnlyList<string>> patterns) => _patterns = patterns;

    public bool Matches(string command, string? workingDirectory)
    {
        // With no patterns nothing can match, so parsing is skipped.
        if (_patterns.Count is 0)
        {
            return false;
        }

        var occurrences = Parse(command, workingDirectory);
        return occurrences is not null && Covers(occurrences);
    }

    /// <remarks>
    /// A candidate is the leading words of each occurrence that no pattern covers yet. Nothing is suggested when such
    /// an occurrence has no leading words, when they fall short of its verb, when a flag may hide a subcommand, when
    /// they start with a runner, or when the existing patterns together with the candidates still do not cover the
    /// command.
    /// </remarks>
    public IReadOnlyList<string> Suggest(string command, string? workingDirectory)
    {
        var occurrences = Parse(command, workingDirectory);
        if (occurrences is null)
        {
            return [];
        }

        var candidates = new List<string>();
        // Occurrences already covered need no new pattern; any single uncoverable one cancels the
        // whole suggestion.
        foreach (var occurrence in occurrences.Where(occurrence => !IsCovered(occurrence)))
        {
            var clause = occurrence.Clause;
            var verbs = LeadingVerbs(clause);
            // Suggesting fewer words than the verb, or a bare runner, would allow more than this
            // command asks for.
            if (verbs.Count is 0 || verbs.Count < clause.Verb.Tokens.Count || MayHideSubcommand(clause, verbs.Count) || IsRunner(verbs[0]))
            {
                return [];
            }

            var candidate = string.Join(' ', verbs);
            // Duplicates are dropped case-insensitively, matching how patterns compare.
            if (!candidates.Contains(candidate, StringComparer.OrdinalIgnoreCase))
            {
                candidates.Add(candidate);
            }
        }

        // Checks that existing and new patterns together cover every occurrence, redirects
        // included; otherwise accepting the suggestions would still not allow the command.
        var combined = new ShellCommandPatterns([.. _patterns, .. ReadLines(string.Join('\n', candidates))]);
        return combined.Covers(occurrences) ? candidates : [];
    }

    /// <summary>
    /// Null reads as no patterns; blank lines are dropped and each line splits on any whitespace,
    /// so "git  status" gives two tokens.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<string>> ReadLines(string? patterns) =>
        [.. (patterns ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => (IReadOnlyList<string>)[.. line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)])];

    /// <remarks>
    /// The command must carry no unusual whitespace or control character and parse completely, and every occurrence
    /// must be complete and not a reference.
    /// </remarks>
    private static IReadOnlyList<CommandOccurrence>? Parse(string command, string? workingDirectory)
    {
        // Tab, newline and space are the only whitespace allowed; others could be read differently
        // by the shell than by the parser.
        if (string.IsNullOrWhiteSpace(command) || command.Any(IsUnusualWhitespace))
        {
            return null;
        }

        var result = new BashParser(new BashParserOptions { WorkingDirectory = workingDirectory ?? Directory.GetCurrentDirectory() }).Parse(command);
        if (result.IsUnparseable || result.Commands.Count is 0)
        {
            return null;
        }

        // An incomplete occurrence or a reference has words the tree cannot pin down, so the whole
        // command is refused.
        return result.Commands.All(occurrence => occurrence.IsComplete && occurrence.ImmediateRole is not CommandOccurrenceRole.Reference) ? result.Commands : null;
    }

    /// <summary>
    /// Control characters other than tab and newline count as unusual even when not whitespace.
    /// </summary>
    private static bool IsUnusualWhitespace(char character) =>
        character is not ('\t' or '\n' or ' ') && (char.IsWhiteSpace(character) || char.IsControl(character));

    /// <remarks>
    /// Every occurrence must be covered by some pattern, and every redirect attached to an occurrence must be one the
    /// account reads completely and knows to be harmless.
    /// </remarks>
    private bool Covers(IReadOnlyList<CommandOccurrence> occurrences) =>
        occurrences.All(occurrence => RedirectsAreHarmless(occurrence) && IsCovered(occurrence));

    private bool IsCovered(CommandOccurrence occurrence)
    {
        var verbs = LeadingVerbs(occurrence.Clause);
        // An occurrence with no leading verb words is never covered.
        return verbs.Count > 0 && _patterns.Any(pattern => MatchesPattern(verbs, pattern));
    }

    private static IReadOnlyList<string> LeadingVerbs(Clause clause) =>
        [.. clause.Elements.TakeWhile(element => element.Role is ClauseElementRole.Verb).Select(element => element.Value)];

    private static bool RedirectsAreHarmless(CommandOccurrence occurrence)
    {
        var redirects = occurrence.Clause.Elements.Where(element => element.Role is ClauseElementRole.Redirect).ToList();
        // Redirect elements and their analyses are paired by index, so a count mismatch means they
        // cannot be paired and nothing passes.
        if (redirects.Count != occurrence.Redirects.Count)
        {
            return false;
        }

        for (var index = 0; index < redirects.Count; index++)
        {
            var analysis = occurrence.Redirects[index];
            // A file redirect passes only when both the analysed target and the written word are
            // exactly the null device.
            if (analysis.IsComplete && (analysis is DescriptorDuplicateRedirectAnalysis || analysis is FileRedirectAnalysis { Target: ShellValueDomain.Exact { Value: NullDevice } } && redirects[index].Value == NullDevice))
            {
                continue;
            }

            return false;
        }

        return true;
    }

    /// <remarks>
    /// A single-word verb followed by a flag and then a subcommand-shaped word may hide a subcommand behind the flag,
    /// so its head alone is not suggested.
    /// </remarks>
    private static bool MayHideSubcommand(Clause clause, int verbCount) =>
        verbCount is 1
        && clause.Elements.Count > 1
        && clause.Elements[1] is { Role: ClauseElementRole.Word, IsFlag: true } flag
        && clause.Elements.Skip(2).Any(element => element.Role is ClauseElementRole.Word && IsSubcommandShaped(element.Raw));

    private static bool IsSubcommandShaped(string word) =>
        word.Length > 0 && char.IsAsciiLetterLower(word[0]) && word.All(character => char.IsAsciiLetterLower(character) || char.IsAsciiDigit(character) || character is '-');

    private static bool IsRunner(string program)
    {
        // Strips any directory, with either slash, so "/usr/bin/sudo" is checked as "sudo".
        var basename = program[(program.LastIndexOfAny(['/', '\\']) + 1)..];
        if (basename.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            basename = basename[..^4];
        }

        return Runners.Contains(basename) || Runners.Contains(basename.TrimEnd(VersionSuffix));
    }

    private static bool MatchesPattern(IReadOnlyList<string> verbs, IReadOnlyList<string> patternTokens)
    {
        // An empty pattern would match everything, so it never matches; a pattern longer than the
        // verbs cannot match.
        if (patternTokens.Count is 0 || verbs.Count < patternTokens.Count)
        {
            return false;
        }

        // Patterns are prefixes: "git" matches "git push", but "git push" does not match "git".
        for (var index = 0; index < patternTokens.Count; index++)
        {
            if (!string.Equals(verbs[index], patternTokens[index], StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }
}
