namespace Aldania.Platform.Sdk.Licensing;

/// <summary>
/// The signed-token based validation active today. Verifies a token against the
/// product's public key set.
/// </summary>
public sealed class LicenseKeyValidator : ILicenseKeyValidator
{
    private readonly LicenseProduct _product;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Keys are looked up by a one-byte key id, so several public keys can be valid at once.
    /// </summary>
    private readonly IReadOnlyDictionary<byte, byte[]> _publicKeys;

    public LicenseKeyValidator(LicenseProduct product, TimeProvider timeProvider)
        : this(product, timeProvider, LicensePublicKey.Keys)
    {
    }

    // Seam so the validator can be driven with other keys; production uses the
    // embedded key set above.
    public LicenseKeyValidator(LicenseProduct product, TimeProvider timeProvider, IReadOnlyDictionary<byte, byte[]> publicKeys)
    {
        _product = product;
        _timeProvider = timeProvider;
        _publicKeys = publicKeys;
    }

    public LicenseValidationResult Validate(string token)
        => LicenseTokenValidator.Validate(token, _product, _timeProvider.GetUtcNow().UtcDateTime, _publicKeys);
}
