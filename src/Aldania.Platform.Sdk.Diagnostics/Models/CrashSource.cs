/*
 * Kinds of origin a crash can have, with explicit values 0 through 3.
 */
using Hermes.Contracts.Diagnostics;

namespace Aldania.Platform.Sdk.Diagnostics.Models;

public enum CrashSource
{
    UnhandledException = 0,
    UnobservedTask = 1,
    NativeSignal = 2,
    WebViewCrash = 3
}
