// Stand-in for the ShellSyntaxTree bash-parsing library (not served here): only the shapes that
// Aldania.Agents' ShellCommandPatterns reads. Nothing is executed or expanded.
namespace ShellSyntaxTree;

public sealed class BashParserOptions
{
    public string WorkingDirectory { get; init; } = "";
}

/// <summary>Unparseable results carry no commands.</summary>
public sealed record BashParseResult(bool IsUnparseable, IReadOnlyList<CommandOccurrence> Commands);

public enum CommandOccurrenceRole { Command, Reference }

/// <summary>One simple command that may run.</summary>
public sealed record CommandOccurrence(
    Clause Clause,
    bool IsComplete,
    IReadOnlyList<RedirectAnalysis> Redirects,
    CommandOccurrenceRole ImmediateRole = CommandOccurrenceRole.Command);

public sealed record ClauseVerb(IReadOnlyList<string> Tokens);

public sealed record Clause(ClauseVerb Verb, IReadOnlyList<ClauseElement> Elements);

public enum ClauseElementRole { Verb, Word, Redirect }

/// <summary><see cref="Raw"/> is the authored text; <see cref="Value"/> the text with quotes and escapes removed
/// (for a redirect, the target word only).</summary>
public sealed record ClauseElement(ClauseElementRole Role, string Value, string Raw, bool IsFlag);

public abstract record RedirectAnalysis(bool IsComplete);

/// <summary><c>[n]&gt;&amp;m</c> or <c>[n]&lt;&amp;m</c>.</summary>
public sealed record DescriptorDuplicateRedirectAnalysis() : RedirectAnalysis(true);

/// <summary>A redirect to or from a file; complete only when the target is a static word.</summary>
public sealed record FileRedirectAnalysis(ShellValueDomain Target) : RedirectAnalysis(Target is ShellValueDomain.Exact);

public abstract record ShellValueDomain
{
    public sealed record Exact(string Value) : ShellValueDomain;

    /// <summary>A value only known when the shell expands it.</summary>
    public sealed record Dynamic : ShellValueDomain;
}
