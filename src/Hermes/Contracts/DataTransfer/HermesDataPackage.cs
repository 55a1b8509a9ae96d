namespace Hermes.Contracts.DataTransfer;

/// <summary>Clipboard contents in portable form; images are PNG, custom data is keyed by MIME type.</summary>
public sealed class HermesDataPackage
{
    public string? Text { get; init; }
    public string? Html { get; init; }
    public ReadOnlyMemory<byte>? Png { get; init; }
    public IReadOnlyList<string>? Files { get; init; }
    public Uri? Url { get; init; }
    public IReadOnlyDictionary<string, ReadOnlyMemory<byte>> Custom { get; init; } =
        new Dictionary<string, ReadOnlyMemory<byte>>();
}
