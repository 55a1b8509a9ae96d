using Hermes.Abstractions;

namespace Hermes.DataTransfer;

/// <summary>The application's clipboard over the platform backend.</summary>
public sealed class HermesClipboard(IClipboardBackend backend)
{
    public IClipboardBackend Backend { get; } = backend;
}
