using System.Globalization;
using Aldania.Framework.Infrastructure.Shell;

namespace Aldania.Agents.Protocols.ClaudeCode;

/// <summary>
/// How Claude Code is named and quoted on the command line. Shared by the CLI arguments and by the <see cref="ShellCommand"/> so that quoting lives in one place only.
/// </summary>
internal static class ClaudeCliArguments
{
    /// <summary>Command resolved from the PATH when no explicit CLI path is given.</summary>
    public const string DefaultCliCommand = "claude";

    /// <summary>
    /// Quotes a single argument for the platform's shell. Values containing whitespace, or embedded quotes, would otherwise be split apart - which breaks paths, prompts and model identifiers.
    /// </summary>
    public static string Quote(string value) => ShellQuoting.QuotePlatform(value);

    /// <summary>Formats a budget in US dollars the way the CLI expects it: "0.5" stays "0.5" and "5" stays "5", regardless of the current culture.</summary>
    public static string FormatBudget(double budget)
    {
        // Zero and negative caps are rejected before formatting, so the CLI never receives a
        // budget that could stop the session at once or make no sense.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(budget);

        // The invariant culture keeps "." as the decimal separator; under a culture using commas,
        // 0.5 would otherwise become "0,5".
        return budget.ToString(CultureInfo.InvariantCulture);
    }
}
