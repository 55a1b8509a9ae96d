using MudBlazor;

namespace Aldania.Framework.Components.Input;

/// <summary>
/// The framework's text field. It reports each keystroke (Immediate), so buttons that typed text
/// enables are live before the field loses focus.
/// </summary>
public class MtTextField<T> : MudTextField<T>
{
    public MtTextField()
    {
        Immediate = true;
    }
}
