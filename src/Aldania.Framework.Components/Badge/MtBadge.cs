using MudBlazor;

namespace Aldania.Framework.Components.Badge;

/// <summary>
/// A small inline label (Text, Color, Variant, Size, Class) shown after the content it tags.
/// </summary>
public class MtBadge : MudChip<string>
{
}
