namespace Aldania.Platform.Sdk.Licensing;

/// <summary>
/// The product's public key set, by key id, that token signatures are checked against.
/// </summary>
internal static class LicensePublicKey
{
    /// <summary>
    /// The product's key set is not in this repository, so the set is empty and every token is
    /// refused at the signature check: products run unlicensed.
    /// </summary>
    public static IReadOnlyDictionary<byte, byte[]> Keys { get; } = new Dictionary<byte, byte[]>().AsReadOnly();
}
