using System.Text;

namespace Aldania.Framework.Infrastructure.Shell;

/// <summary>
/// Quotes one argument for a <see cref="ShellCommand.Arguments"/> string. .NET splits that string by the
/// Windows (CommandLineToArgvW) rules on every OS, so those rules are used everywhere.
/// </summary>
public static class ShellQuoting
{
    public static string QuotePlatform(string value)
    {
        if (value.Length > 0 && !value.Any(c => char.IsWhiteSpace(c) || c == '"'))
        {
            return value;
        }

        var builder = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in value)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }

            // Backslashes before a quote are doubled, and the quote itself escaped.
            builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
            backslashes = 0;
        }

        // Backslashes before the closing quote are doubled so they don't escape it.
        return builder.Append('\\', backslashes * 2).Append('"').ToString();
    }
}
