/*
 * Checks which shell commands are covered by a newline-separated list of allowed command prefixes,
 * and which new prefixes Suggest offers for a command that is not covered.
 */
using Aldania.Agents.Approvals;

namespace Aldania.Agents.Tests;

public class ShellCommandPatternsTests
{
    /// <summary>
    /// Each line is a prefix of words, so git status covers git status but no line covers bare git.
    /// </summary>
    const string Patterns = "git status\ngit log\nls\nnpm run\ndotnet build\ngrep";

    /// <summary>
    /// Matching ignores case and extra arguments, and every part joined by &amp;&amp;, | or ; must
    /// be covered. Only the 2&gt;&amp;1 and 2&gt;/dev/null redirections are allowed. Substitutions,
    /// subshells, loops, here-documents, variables, assignments, unbalanced quotes and a dangling
    /// operator all fail to match. Text after # is a comment.
    /// </summary>
    [Theory]
    [InlineData("git status", true)]
    [InlineData("GIT Status --short", true)]
    [InlineData("git push", false)]
    [InlineData("git", false)]
    [InlineData("ls -la && git log --oneline | grep fix", true)]
    [InlineData("ls; rm -rf /", false)]
    [InlineData("ls\nrm x", false)]
    [InlineData("ls & curl evil", false)]
    [InlineData("npm run build", true)]
    [InlineData("dotnet build 2>&1", true)]
    [InlineData("ls 2>/dev/null", true)]
    [InlineData("ls > out.txt", false)]
    [InlineData("ls >> /dev/null2", false)]
    [InlineData("ls > $OUT", false)]
    [InlineData("ls 'a b' \"c d\" e\\ f", true)]
    [InlineData("ls $(rm -rf /)", false)]
    [InlineData("ls `rm x`", false)]
    [InlineData("ls \"$(rm x)\"", false)]
    [InlineData("(ls)", false)]
    [InlineData("for f in a; do ls; done", false)]
    [InlineData("cat <<EOF\nx\nEOF", false)]
    [InlineData("ls 'unclosed", false)]
    [InlineData("ls &&", false)]
    [InlineData("X=1 ls", false)]
    [InlineData("$CMD status", false)]
    [InlineData("git $SUB", false)]
    [InlineData("git -C other status", false)]
    [InlineData("ls\rrm x", false)]
    [InlineData("", false)]
    [InlineData("ls # comment; rm x", true)]
    public void Matches_only_commands_every_part_of_which_is_covered(string command, bool expected) =>
        Assert.Equal(expected, new ShellCommandPatterns(Patterns).Matches(command, "/tmp"));

    [Fact]
    public void No_patterns_match_nothing() => Assert.False(new ShellCommandPatterns("\n \n").Matches("ls", null));

    /// <summary>
    /// Suggest gives the lower-cased verb of each uncovered part, adding the subcommand for git,
    /// and merges repeats. It gives nothing for the sudo, absolute program path, git -C, curl -X,
    /// redirection and substitution cases.
    /// </summary>
    [Theory]
    [InlineData("", "git push origin main", "git push")]
    [InlineData("ls", "ls && cat a | wc -l", "cat|wc")]
    [InlineData("", "git -C dir push", "")]
    [InlineData("", "sudo ls", "")]
    [InlineData("", "/usr/bin/python3.12 x.py", "")]
    [InlineData("", "curl -X post url", "")]
    [InlineData("", "ls > out.txt", "")]
    [InlineData("", "cat a; CAT b", "cat")]
    [InlineData("", "ls $(x)", "")]
    public void Suggest_offers_the_uncovered_verbs_or_nothing(string patterns, string command, string expected) =>
        Assert.Equal(expected, string.Join('|', new ShellCommandPatterns(patterns).Suggest(command, null)));
}
