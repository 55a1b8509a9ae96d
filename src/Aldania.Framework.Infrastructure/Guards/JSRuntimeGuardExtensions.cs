using Microsoft.JSInterop;

namespace Aldania.Framework.Infrastructure.Guards;

/// <summary>
/// JS interop calls that may run while the circuit is gone, during prerendering or teardown.
/// </summary>
public static class JSRuntimeGuardExtensions
{
    /// <summary>
    /// Calls <paramref name="identifier"/> and returns default instead of throwing when JS cannot
    /// be reached: disconnected, cancelled, disposed, or not available yet (prerendering).
    /// </summary>
    public static async ValueTask<T?> InvokeSafeAsync<T>(this IJSRuntime js, string identifier, params object?[]? args)
    {
        try
        {
            return await js.InvokeAsync<T>(identifier, args);
        }
        catch (JSDisconnectedException) { }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
        return default;
    }
}
