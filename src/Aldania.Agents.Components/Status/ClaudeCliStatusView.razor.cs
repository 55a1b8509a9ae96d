/*
 * Maps a nullable CLI status to a kind label and an icon, and formats its ready detail line.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Aldania.Agents.Protocols.ClaudeCode;

namespace Aldania.Agents.Components.Status;

public partial class ClaudeCliStatusView
{
    [Parameter, EditorRequired] public ClaudeCliStatus? Status { get; set; }
    [Parameter] public EventCallback OnRecheck { get; set; }

    /// <summary>
    /// Order matters: Ready wins over Installed, and installed but not ready gives "warning".
    /// </summary>
    private string Kind => Status switch
    {
        null => "checking",
        { Ready: true } => "ready",
        { Installed: true } => "warning",
        _ => "error",
    };

    private string Icon => Status switch
    {
        null => AldaniaAgentsIcons.Error,
        { Ready: true } => AldaniaAgentsIcons.Result,
        { Installed: true } => AldaniaAgentsIcons.Warning,
        _ => AldaniaAgentsIcons.Error,
    };

    private static string ReadyDetail(ClaudeCliStatus status)
    {
        var parts = new List<string?>
        {
            status.Path,
            status.AuthMethod is { } method ? $"logged in with {method}" : null,
        };
        // OfType<string> drops nulls. With only a path this returns just that path, and with
        // neither value it returns an empty string.
        return string.Join(" · ", parts.OfType<string>());
    }
}
