// Stand-in for the ShellSyntaxTree bash parser (not served here). It reads simple commands joined by
// ; && || | & and newlines, with quoted words, flags and redirects, and refuses every other construct
// (subshells, groups, substitutions, loops, conditionals, functions, here-docs, arithmetic).
using System.Text;
using System.Text.RegularExpressions;

namespace ShellSyntaxTree;

public sealed class BashParser(BashParserOptions options)
{
    /// <summary>Verb chains that take one more subcommand word.</summary>
    private static readonly HashSet<string> TakesSubcommand = new(StringComparer.OrdinalIgnoreCase)
    {
        "git", "git remote", "git stash", "git worktree", "git submodule", "docker", "docker compose", "docker container",
        "docker image", "dotnet", "dotnet tool", "npm", "yarn", "pnpm", "cargo", "go", "kubectl", "gh", "gh pr",
        "gh issue", "pip", "pip3", "apt", "apt-get", "brew", "systemctl",
    };

    /// <summary>Options of a chain that take the next word as their value.</summary>
    private static readonly Dictionary<string, string[]> ValueOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["git"] = ["-C", "-c", "--git-dir", "--work-tree", "--namespace"],
        ["docker"] = ["-H", "--host", "--context", "--config", "-l", "--log-level"],
        ["docker compose"] = ["-f", "--file", "-p", "--project-name", "--profile", "--env-file"],
        ["npm"] = ["--prefix", "-w", "--workspace"],
        ["cargo"] = ["-C", "--manifest-path"],
        ["kubectl"] = ["-n", "--namespace", "--context", "--kubeconfig"],
    };

    /// <summary>
    /// Time is not in this set, so a leading time becomes the verb here; bash treats time as a
    /// reserved word that prefixes the whole pipeline.
    /// </summary>
    private static readonly HashSet<string> Reserved =
    [
        "if", "then", "else", "elif", "fi", "case", "esac", "for", "while", "until", "do", "done", "function",
        "select", "coproc", "{", "}", "[[", "]]", "!",
    ];

    private static readonly Regex Assignment = new(@"^[A-Za-z_][A-Za-z0-9_]*\+?=", RegexOptions.CultureInvariant);

    public BashParserOptions Options { get; } = options;

    public BashParseResult Parse(string source)
    {
        try
        {
            return new BashParseResult(false, new Reader(source).ReadAll().Select(Build).ToList());
        }
        catch (FormatException)
        {
            return new BashParseResult(true, []);
        }
    }

    private static CommandOccurrence Build(List<Item> items)
    {
        var elements = new List<ClauseElement>();
        var redirects = new List<RedirectAnalysis>();
        var verbs = new List<string>();
        var complete = true;
        string? pendingValueFor = null;
        var chainOpen = false;
        foreach (var item in items)
        {
            if (item.Redirect is { } redirect)
            {
                elements.Add(new ClauseElement(ClauseElementRole.Redirect, item.Value, item.Raw, false));
                redirects.Add(redirect);
                continue;
            }

            var isFlag = item.Value.Length > 1 && item.Value[0] == '-';
            if (verbs.Count == 0)
            {
                if (Assignment.IsMatch(item.Raw))
                {
                    complete = false;
                    elements.Add(new ClauseElement(ClauseElementRole.Word, item.Value, item.Raw, isFlag));
                    continue;
                }
                if (Reserved.Contains(item.Raw))
                {
                    throw new FormatException($"'{item.Raw}' is not modelled.");
                }
                complete &= !item.Dynamic;
                verbs.Add(item.Value);
                chainOpen = TakesSubcommand.Contains(item.Value);
                elements.Add(new ClauseElement(ClauseElementRole.Verb, item.Value, item.Raw, isFlag));
                continue;
            }

            var chain = string.Join(' ', verbs);
            if (pendingValueFor is not null || !chainOpen || isFlag)
            {
                pendingValueFor = chainOpen && isFlag && !item.Value.Contains('=')
                    && ValueOptions.TryGetValue(chain, out var takesValue) && takesValue.Contains(item.Value) ? chain : null;
                elements.Add(new ClauseElement(ClauseElementRole.Word, item.Value, item.Raw, isFlag));
                continue;
            }

            // The first plain word after an open chain is its subcommand.
            complete &= !item.Dynamic;
            verbs.Add(item.Value);
            chainOpen = TakesSubcommand.Contains(chain + " " + item.Value);
            elements.Add(new ClauseElement(ClauseElementRole.Verb, item.Value, item.Raw, false));
        }

        // Assignments or redirects alone run no program the caller could name.
        complete &= verbs.Count > 0;
        return new CommandOccurrence(new Clause(new ClauseVerb(verbs), elements), complete, redirects);
    }

    /// <summary>A word, or a redirect whose <see cref="Value"/> is its decoded target.</summary>
    private sealed record Item(string Raw, string Value, bool Dynamic, RedirectAnalysis? Redirect = null);

    private sealed class Reader(string text)
    {
        private int _at;

        public List<List<Item>> ReadAll()
        {
            var commands = new List<List<Item>>();
            var current = new List<Item>();
            var needsMore = false;
            while (true)
            {
                SkipBlanks();
                if (_at >= text.Length)
                {
                    break;
                }

                var c = text[_at];
                if (c == '#')
                {
                    while (_at < text.Length && text[_at] != '\n') _at++;
                    continue;
                }
                if (c is '\n' or ';' or '&' or '|' && !IsAmpersandRedirect())
                {
                    var op = ReadOperator();
                    if (current.Count == 0)
                    {
                        // Blank lines are fine, and a newline may follow && || |; any other empty command is a syntax error.
                        if (op == "\n") continue;
                        throw new FormatException("An operator has no command before it.");
                    }
                    commands.Add(current);
                    current = [];
                    needsMore = op is "&&" or "||" or "|";
                    continue;
                }
                if (c is '(' or ')')
                {
                    throw new FormatException("Subshells and groups are not modelled.");
                }

                current.Add(ReadItem());
                needsMore = false;
            }

            if (current.Count > 0)
            {
                commands.Add(current);
            }
            else if (needsMore)
            {
                throw new FormatException("The command ends with an operator.");
            }
            return commands;
        }

        private bool IsAmpersandRedirect() => text[_at] == '&' && _at + 1 < text.Length && text[_at + 1] == '>';

        private void SkipBlanks()
        {
            while (_at < text.Length)
            {
                if (text[_at] is ' ' or '\t') _at++;
                else if (text[_at] == '\\' && _at + 1 < text.Length && text[_at + 1] == '\n') _at += 2;
                else break;
            }
        }

        private string ReadOperator()
        {
            var c = text[_at++];
            if (c == '\n') return "\n";
            var doubled = _at < text.Length && text[_at] == c;
            if (c == ';' && doubled || c == '|' && _at < text.Length && text[_at] == '&')
            {
                throw new FormatException("';;' and '|&' are not modelled.");
            }
            if (doubled && c is '&' or '|')
            {
                _at++;
                return new string(c, 2);
            }
            return c.ToString();
        }

        private Item ReadItem()
        {
            var start = _at;
            var digits = _at;
            while (digits < text.Length && char.IsAsciiDigit(text[digits])) digits++;
            if (text[_at] == '&' || digits < text.Length && text[digits] is '<' or '>')
            {
                _at = text[_at] == '&' ? _at + 1 : digits;
                return ReadRedirect(start);
            }

            var (value, dynamic) = ReadWord();
            return new Item(text[start.._at], value, dynamic);
        }

        private Item ReadRedirect(int start)
        {
            var both = text[start] == '&';
            var op = new StringBuilder().Append(text[_at++]);
            if (_at < text.Length && (text[_at] == '>' && op[0] == '>' || text[_at] == '|' && op[0] == '>' || text[_at] == '>' && op[0] == '<'))
            {
                op.Append(text[_at++]);
            }
            else if (_at < text.Length && text[_at] == '<' && op[0] == '<')
            {
                throw new FormatException("Here-documents and here-strings are not modelled.");
            }
            else if (!both && _at < text.Length && text[_at] == '&')
            {
                op.Append(text[_at++]);
                var digitsEnd = _at;
                while (digitsEnd < text.Length && char.IsAsciiDigit(text[digitsEnd])) digitsEnd++;
                // When no digits follow >& (as in >&-, which in bash closes the descriptor), the
                // check fails and the code falls through to read a file target, so >&- gives a
                // file redirect to a file named "-".
                if (digitsEnd > _at && (digitsEnd == text.Length || text[digitsEnd] is ' ' or '\t' or '\n' or ';' or '&' or '|'))
                {
                    var descriptor = text[_at..digitsEnd];
                    _at = digitsEnd;
                    return new Item(text[start.._at], descriptor, false, new DescriptorDuplicateRedirectAnalysis());
                }
            }

            SkipBlanks();
            if (_at >= text.Length || text[_at] is '\n' or ';' or '&' or '|' or '<' or '>' or '(' or ')' or '#')
            {
                throw new FormatException("A redirect has no target.");
            }
            var (value, dynamic) = ReadWord();
            ShellValueDomain target = dynamic ? new ShellValueDomain.Dynamic() : new ShellValueDomain.Exact(value);
            return new Item(text[start.._at], value, dynamic, new FileRedirectAnalysis(target));
        }

        /// <summary>Reads one word up to an unquoted blank or operator; dynamic when the shell would expand it.</summary>
        private (string Value, bool Dynamic) ReadWord()
        {
            var value = new StringBuilder();
            var dynamic = false;
            var wordStart = _at;
            while (_at < text.Length)
            {
                var c = text[_at];
                if (c is ' ' or '\t' or '\n' or ';' or '&' or '|' or '<' or '>')
                {
                    break;
                }
                _at++;
                switch (c)
                {
                    case '(' or ')' or '`':
                        throw new FormatException("Substitutions, subshells and arrays are not modelled.");
                    case '\'':
                        var close = text.IndexOf('\'', _at);
                        if (close < 0) throw new FormatException("Unbalanced single quote.");
                        value.Append(text, _at, close - _at);
                        _at = close + 1;
                        break;
                    case '"':
                        dynamic |= ReadDoubleQuoted(value);
                        break;
                    case '\\':
                        if (_at >= text.Length) throw new FormatException("Dangling escape.");
                        if (text[_at] != '\n') value.Append(text[_at]);
                        _at++;
                        break;
                    case '$':
                        // Bash reads $'...' as a quoted string with backslash escapes; this stub
                        // refuses it as it refuses substitutions.
                        if (_at < text.Length && text[_at] is '(' or '\'') throw new FormatException("Substitutions are not modelled.");
                        dynamic = true;
                        value.Append(c);
                        break;
                    default:
                        dynamic |= c is '*' or '?' or '[' or '{' || c == '~' && _at - 1 == wordStart;
                        value.Append(c);
                        break;
                }
            }
            return (value.ToString(), dynamic);
        }

        private bool ReadDoubleQuoted(StringBuilder value)
        {
            var dynamic = false;
            while (true)
            {
                if (_at >= text.Length) throw new FormatException("Unbalanced double quote.");
                var c = text[_at++];
                switch (c)
                {
                    case '"':
                        return dynamic;
                    case '`':
                        throw new FormatException("Substitutions are not modelled.");
                    case '\\' when _at < text.Length && text[_at] is '$' or '`' or '"' or '\\' or '\n':
                        if (text[_at] != '\n') value.Append(text[_at]);
                        _at++;
                        break;
                    case '$':
                        if (_at < text.Length && text[_at] == '(') throw new FormatException("Substitutions are not modelled.");
                        dynamic = true;
                        value.Append(c);
                        break;
                    default:
                        value.Append(c);
                        break;
                }
            }
        }
    }
}
