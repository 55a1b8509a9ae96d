namespace Aldania.Agents.Components;

/// <summary>
/// Material symbol names used by the agent UI.
/// </summary>
public static class AldaniaAgentsIcons
{
    /// <summary>
    /// Every icon below is this prefix plus a Material symbol name, so "build" becomes
    /// "material-symbols-rounded/build"; changing the prefix moves every icon in the set to another
    /// bundle.
    /// </summary>
    public static string Rounded => "material-symbols-rounded/";

    /// <summary>
    /// Qualifies a plain Material symbol name for the Rounded bundle, so a
    /// component asks for a symbol by its Material name only.
    /// </summary>
    public static string Round(string icon) => Rounded + icon;

    /// <summary>
    /// Each property builds a new string on every read, so callers can compare icons by value but
    /// not by reference.
    /// </summary>
    public static string ExpandMore => Round("expand_more");
    public static string ExpandLess => Round("expand_less");
    public static string Tool => Round("build");
    public static string Result => Round("check_circle");
    public static string Error => Round("error");
    public static string Reasoning => Round("psychology");
    public static string TurnDone => Round("flag_circle");
    public static string Send => Round("send");
    public static string Stop => Round("stop_circle");
    public static string Approve => Round("check");
    public static string AllowAlways => Round("done_all");
    public static string Deny => Round("close");
    public static string Other => Round("edit");
    public static string Question => Round("help");
    public static string Cost => Round("paid");
    public static string Turns => Round("repeat");
    public static string Model => Round("smart_toy");
    public static string Mode => Round("tune");
    public static string Tokens => Round("token");
    public static string Warning => Round("warning");
    public static string Refresh => Round("refresh");
    /// <summary>
    /// Selected and Unselected are a pair: a choice list shows one or the other per option, never
    /// both.
    /// </summary>
    public static string Selected => Round("radio_button_checked");
    public static string Unselected => Round("radio_button_unchecked");
}
