/*
 * Validate checks a token offline and keeps no state: the clock value and the key set come in as
 * arguments, so the same inputs always give the same result. It strips the product prefix, splits
 * the token at the first dot and decodes both halves as base64url. It picks the public key by the
 * body's first byte and verifies the signature with BouncyCastle's Ed25519. Only then does it
 * parse the JSON payload, match it against the product and judge the cover. Date reads the
 * optional date fields as UTC.
 */
using System.Buffers.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Aldania.Platform.Sdk.Licensing;

/// <summary>
/// Resolves a signed token offline. The token layout is this project's own:
/// <code>
/// token     = product.TokenPrefix + B64U(body) + "." + B64U(signature)
/// body      = keyId (1 byte) + payload (UTF-8 JSON)
/// signature = Ed25519 over body (64 bytes), checked with publicKeys[keyId] (32 raw bytes)
/// B64U      = base64url without padding
/// payload   = {"product","assembly","tier","coveredUntil"}                           per-version
///           | {"product","assembly","tier","subscriptionStart","subscriptionEnd"}     account-paid
/// </code>
/// The first failing step decides the status: NoKey, InvalidFormat (layout), InvalidSignature,
/// InvalidFormat (payload), AssemblyMismatch, ProductMismatch, NotCommercial, then the cover.
/// </summary>
internal static class LicenseTokenValidator
{
    private const int SignatureLength = 64;
    private const int PublicKeyLength = 32;

    public static LicenseValidationResult Validate(string token, LicenseProduct product, DateTime utcNow, IReadOnlyDictionary<byte, byte[]> publicKeys)
    {
        // A null, empty or whitespace token means no key was given, so it is reported as NoKey
        // rather than as a format error.
        if (string.IsNullOrWhiteSpace(token))
        {
            return new(LicenseStatus.NoKey);
        }

        // The comparison is ordinal, so the prefix must match exactly, character by character,
        // including case.
        if (!token.StartsWith(product.TokenPrefix, StringComparison.Ordinal))
        {
            return new(LicenseStatus.InvalidFormat);
        }
        var rest = token.AsSpan(product.TokenPrefix.Length);
        // A second dot ends up in the signature half, where '.' is not a base64url character, so
        // decoding fails and the token is InvalidFormat.
        var dot = rest.IndexOf('.');
        if (dot < 0)
        {
            return new(LicenseStatus.InvalidFormat);
        }
        byte[] body, signature;
        try
        {
            body = Base64Url.DecodeFromChars(rest[..dot]);
            signature = Base64Url.DecodeFromChars(rest[(dot + 1)..]);
        }
        catch (FormatException)
        {
            return new(LicenseStatus.InvalidFormat);
        }
        // The body needs the key id byte plus at least one payload byte.
        if (body.Length < 2 || signature.Length != SignatureLength)
        {
            return new(LicenseStatus.InvalidFormat);
        }

        // An unknown key id, or a key that is not 32 bytes, counts as a failed signature rather
        // than a layout error. With an empty key set, every well-formed token stops here.
        if (!publicKeys.TryGetValue(body[0], out var key) || key.Length != PublicKeyLength)
        {
            return new(LicenseStatus.InvalidSignature);
        }
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(key, 0));
        // The signature covers the whole body, key id included, so changing the id breaks
        // verification.
        verifier.BlockUpdate(body, 0, body.Length);
        if (!verifier.VerifySignature(signature))
        {
            return new(LicenseStatus.InvalidSignature);
        }

        string? productSlug, assembly;
        int tier;
        DateTime? coveredUntil, subscriptionStart, subscriptionEnd;
        try
        {
            // The payload starts after the key id byte. A missing required property, a non-integer
            // tier or an unparseable date throws one of the exception types caught below.
            using var payload = JsonDocument.Parse(body.AsMemory(1));
            var root = payload.RootElement;
            productSlug = root.GetProperty("product").GetString();
            assembly = root.GetProperty("assembly").GetString();
            tier = root.GetProperty("tier").GetInt32();
            coveredUntil = Date(root, "coveredUntil");
            subscriptionStart = Date(root, "subscriptionStart");
            subscriptionEnd = Date(root, "subscriptionEnd");
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return new(LicenseStatus.InvalidFormat);
        }
        // Exactly one cover kind must be present: both coveredUntil and subscriptionEnd, or
        // neither, is InvalidFormat. An account-paid token also needs subscriptionStart.
        if (productSlug is null || assembly is null || coveredUntil.HasValue == subscriptionEnd.HasValue
            || (subscriptionEnd.HasValue && !subscriptionStart.HasValue))
        {
            return new(LicenseStatus.InvalidFormat);
        }

        // The assembly is checked before the slug, so a token that differs in both reports
        // AssemblyMismatch.
        if (assembly != product.AssemblyName)
        {
            return new(LicenseStatus.AssemblyMismatch);
        }
        if (productSlug != product.Slug)
        {
            return new(LicenseStatus.ProductMismatch);
        }
        if (tier != (int)LicenseTier.CommercialIndividual)
        {
            return new(LicenseStatus.NotCommercial);
        }

        if (coveredUntil is { } covered)
        {
            // A per-version token ignores utcNow: it is valid exactly when this build's release
            // date is on or before coveredUntil. Standing stays None.
            return product.ReleaseDate <= covered ? new(LicenseStatus.Valid) : new(LicenseStatus.VersionNotCovered);
        }

        // The payload check above guarantees that subscriptionEnd and subscriptionStart both have
        // values here.
        var end = subscriptionEnd!.Value;
        if (utcNow <= end)
        {
            return new(LicenseStatus.Valid, LicenseStanding.Active, end);
        }
        // For example, when utcNow is one day past the end and the grace period is longer than a
        // day, the result is Valid with Grace.
        if (utcNow <= end + LicensePolicy.GracePeriod)
        {
            return new(LicenseStatus.Valid, LicenseStanding.Grace, end);
        }
        // Past grace, a long enough subscription still covers builds released on or before its
        // end.
        if (end - subscriptionStart!.Value >= LicensePolicy.FallbackMinimumTerm && product.ReleaseDate <= end)
        {
            return new(LicenseStatus.Valid, LicenseStanding.Fallback, end);
        }
        // The end date is returned so the result can say when the subscription stopped.
        return new(LicenseStatus.VersionNotCovered, SubscriptionEnd: end);
    }

    /// <summary>
    /// An optional UTC date field; absent or null gives null.
    /// </summary>
    private static DateTime? Date(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind is not JsonValueKind.Null
            ? value.GetDateTimeOffset().UtcDateTime
            : null;
}
