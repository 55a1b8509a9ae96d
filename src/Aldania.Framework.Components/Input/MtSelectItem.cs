using MudBlazor;

namespace Aldania.Framework.Components.Input;

/// <summary>
/// One option of an <see cref="MtSelect{T}"/>.
/// </summary>
public class MtSelectItem<T> : MudSelectItem<T>
{
}
