using MudBlazor;

namespace Aldania.Framework.Components.Buttons;

/// <summary>
/// The framework's text button: a MudButton with the framework's defaults.
/// </summary>
public class MtButton : MudButton
{
}
