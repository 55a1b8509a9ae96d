using System.Text;
using System.Text.RegularExpressions;

namespace Aldania.Agents.Codex;

/// <summary>
/// Takes off the shell wrapper Codex reports around a command (<c>/bin/bash -lc '…'</c>, <c>pwsh -Command …</c>),
/// so approval patterns see the command itself.
/// </summary>
internal static partial class CodexCommand
{
    internal static string Unwrap(string? command)
    {
        if (string.IsNullOrEmpty(command))
        {
            return string.Empty;
        }

        var trimmed = command.Trim();
        if (PosixWrapper().Match(trimmed) is { Success: true } posix)
        {
            return Unquote(posix.Groups[1].Value);
        }

        return PowerShellWrapper().Match(trimmed) is { Success: true } powershell
            ? Unquote(powershell.Groups[1].Value)
            : trimmed;
    }

    /// <summary>A wholly quoted word loses its quotes; anything else comes back as it is.</summary>
    private static string Unquote(string text)
    {
        text = text.Trim();
        if (text.Length >= 2 && text[0] == '\'' && text[^1] == '\'')
        {
            var inner = text[1..^1];
            return inner.Replace("'\\''", "").Contains('\'') ? text : inner.Replace("'\\''", "'");
        }

        if (text.Length >= 2 && text[0] == '"' && text[^1] == '"')
        {
            var result = new StringBuilder();
            for (var i = 1; i < text.Length - 1; i++)
            {
                if (text[i] == '\\' && i + 1 < text.Length - 1 && text[i + 1] is '"' or '\\')
                {
                    i++;
                }
                result.Append(text[i]);
            }
            return result.ToString();
        }

        return text;
    }

    [GeneratedRegex(@"^(?:\S*/)?(?:bash|sh|zsh)\s+-l?c\s+(.+)$", RegexOptions.Singleline)]
    private static partial Regex PosixWrapper();

    [GeneratedRegex(@"^(?:\S*[/\\])?(?:powershell|pwsh)(?:\.exe)?\s+(?:-NoProfile\s+)?-Command\s+(.+)$", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex PowerShellWrapper();
}
