namespace Hermes;

/// <summary>Application-wide hooks of the Hermes desktop framework.</summary>
public static class HermesApplication
{
    /// <summary>Raised for exceptions thrown by handlers that run on a platform message thread.</summary>
    public static event Action<Exception>? DispatcherUnhandledException;

    public static void RaiseDispatcherUnhandledException(Exception exception) =>
        DispatcherUnhandledException?.Invoke(exception);
}
