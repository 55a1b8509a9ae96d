namespace Aldania.Platform.Sdk.Licensing;

/// <summary>
/// Who a product is to the licensing API and to its tokens. Each product supplies its own
/// instance to <see cref="LicensingRegistrationExtensions.AddPlatformLicensing"/>.
/// </summary>
public sealed record LicenseProduct
{
    /// <summary>The product's id in the licensing API and in its tokens.</summary>
    public required string Slug { get; init; }

    /// <summary>The text every token for this product starts with.</summary>
    public required string TokenPrefix { get; init; }

    /// <summary>The assembly name a token must name.</summary>
    public required string AssemblyName { get; init; }

    /// <summary>The name shown to people in notices.</summary>
    public required string DisplayName { get; init; }

    /// <summary>What applies when no commercial license does, appended to ended/revoked notices.</summary>
    public required string CommunityTerms { get; init; }

    /// <summary>When the running version was released (UTC), compared against a token's cover.</summary>
    public DateTime ReleaseDate { get; init; }
}
