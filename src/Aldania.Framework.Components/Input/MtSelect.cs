using MudBlazor;

namespace Aldania.Framework.Components.Input;

/// <summary>
/// The framework's dropdown: a MudSelect with the framework's defaults.
/// </summary>
public class MtSelect<T> : MudSelect<T>
{
}
