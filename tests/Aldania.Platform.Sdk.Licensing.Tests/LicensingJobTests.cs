/*
 * Checks the platform licensing services against the in-process platform server, with diagnostics
 * registered first because licensing uses its connection. Token tests build keys as the product
 * prefix, a base64url body, a dot, and a base64url signature, and show that format and size checks
 * run before signature checks. Server-backed tests show the test server creates and verifies
 * checkout sessions but refuses fulfillment and refresh. The rest cover license notices,
 * diagnostics policy, and checks made at registration time.
 */
using System.Buffers.Text;
using System.Net;
using System.Text;
using Aldania.Platform.Sdk.Diagnostics;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Aldania.Platform.Sdk.Licensing.Tests;

public sealed class LicensingJobTests : IAsyncLifetime
{
    /// <summary>
    /// Every text field is filled and the release date is set. The registration test blanks each
    /// one in turn.
    /// </summary>
    private static readonly LicenseProduct Product = new()
    {
        Slug = "notes", TokenPrefix = "NOTES-", AssemblyName = "Notes.App", DisplayName = "Notes",
        CommunityTerms = "Community terms apply.", ReleaseDate = new DateTime(2026, 1, 15, 0, 0, 0, DateTimeKind.Utc),
    };

    private readonly string _dir = Directory.CreateTempSubdirectory("lic").FullName;
    private WebApplication _server = null!;
    private ServiceProvider _services = null!;

    public async Task InitializeAsync()
    {
        _server = await PlatformServer.StartAsync(_dir);
        // Diagnostics uses the test server and a temp outbox. Licensing registered without it
        // fails, as the last test shows.
        _services = new ServiceCollection()
            .AddPlatformDiagnostics(o => { o.BaseAddress = new Uri(_server.Urls.First()); o.OutboxDirectory = _dir; })
            .AddPlatformLicensing(Product)
            .BuildServiceProvider();
    }

    public async Task DisposeAsync()
    {
        await _services.DisposeAsync();
        await _server.DisposeAsync();
        Directory.Delete(_dir, true);
    }

    private static string B64(byte[] bytes) => Base64Url.EncodeToString(bytes);
    /// <summary>
    /// The token body is a leading byte of 1 followed by the JSON payload.
    /// </summary>
    private static readonly byte[] Body = [1, .. Encoding.UTF8.GetBytes("""{"product":"notes","assembly":"Notes.App","tier":1,"coveredUntil":"2027-01-01"}""")];

    [Theory]
    [InlineData(" ", LicenseStatus.NoKey)]
    [InlineData("OTHER-AQID.AQID", LicenseStatus.InvalidFormat)]
    [InlineData("NOTES-AQIDAQID", LicenseStatus.InvalidFormat)]
    [InlineData("NOTES-@@@.###", LicenseStatus.InvalidFormat)]
    public void Token_validation_refuses_malformed_tokens(string token, LicenseStatus expected)
    {
        var result = _services.GetRequiredService<ILicenseKeyValidator>().Validate(token);
        // A rejected token has no standing.
        Assert.Equal((expected, LicenseStanding.None), (result.Status, result.Standing));
    }

    [Fact]
    public void Token_validation_checks_sizes_then_refuses_every_signature()
    {
        var validator = _services.GetRequiredService<ILicenseKeyValidator>();
        // A one-byte body is too short even with a 64-byte signature.
        Assert.Equal(LicenseStatus.InvalidFormat, validator.Validate($"NOTES-{B64([1])}.{B64(new byte[64])}").Status);
        // A full body with a 63-byte signature is rejected on size before any signature check.
        Assert.Equal(LicenseStatus.InvalidFormat, validator.Validate($"NOTES-{B64(Body)}.{B64(new byte[63])}").Status);
        var wellFormed = $"NOTES-{B64(Body)}.{B64(new byte[64])}";
        // Both sizes are right but the all-zero signature does not verify.
        Assert.Equal(LicenseStatus.InvalidSignature, validator.Validate(wellFormed).Status);
        Assert.Equal(LicenseStatus.InvalidSignature,
            new LicenseKeyValidator(Product, TimeProvider.System, new Dictionary<byte, byte[]>()).Validate(wellFormed).Status);
    }

    [Fact]
    public async Task Checkout_creates_session_verifies_unpaid_and_fulfill_is_refused()
    {
        var checkout = _services.GetRequiredService<ICheckoutService>();
        var session = await checkout.CreateCheckoutSessionAsync("ana@example.com", BillingIntervals.Yearly);
        // The session URL points back at the local test server.
        Assert.StartsWith("http://127.0.0.1:", session.Url);
        var verified = await checkout.VerifyCheckoutAsync(session.SessionId);
        Assert.Equal(("ana@example.com", "unpaid"), (verified.Email, verified.PaymentStatus));
        // The test server refuses fulfillment of an unpaid session with 402.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => checkout.FulfillCheckoutAsync(session.SessionId));
        Assert.Equal(HttpStatusCode.PaymentRequired, refused.StatusCode);
    }

    [Fact]
    public async Task Refresh_is_refused()
    {
        var refused = await Assert.ThrowsAsync<HttpRequestException>(
            () => _services.GetRequiredService<ILicenseRefreshService>().RefreshAsync($"NOTES-{B64(Body)}.{B64(new byte[64])}"));
        // The test server refuses refresh with 403. The status code is kept on the exception.
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
    }

    [Fact]
    public void Notices_for_renewal_pending_ended_and_revoked()
    {
        var end = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);
        // Grace standing gives a RenewalPending notice whose Id includes the subscription end.
        var pending = LicenseNotice.For(new LicenseValidationResult(LicenseStatus.Valid, LicenseStanding.Grace, end));
        Assert.Equal("RenewalPending:2026-03-01", pending.Id);
        // Grace lasts seven days after the end. At 4.9 days in, 2.1 days remain and DaysLeft
        // reports 3, so partial days round up.
        Assert.Equal(3, pending.DaysLeft(end.AddDays(7 - 2.1)));
        Assert.Equal("License renewal pending, 3 days left", pending.StatusText(end.AddDays(7 - 2.1)));
        // The announcement names the day seven days after the subscription end.
        Assert.Contains("stays licensed until Mar 8", pending.Announcement(Product));

        // A version not covered by the subscription gives the Ended notice.
        var ended = LicenseNotice.For(new LicenseValidationResult(LicenseStatus.VersionNotCovered, SubscriptionEnd: end));
        Assert.Equal((LicenseNoticeKind.Ended, "Commercial license ended"), (ended.Kind, ended.StatusText(end)));
        Assert.EndsWith("has ended. Community terms apply.", ended.Announcement(Product));

        // Revocation overrides the Valid status.
        var revoked = LicenseNotice.For(new LicenseValidationResult(LicenseStatus.Valid, LicenseStanding.Active), revoked: true);
        Assert.Equal(("Revoked", "Your Notes license is no longer active. Community terms apply."), (revoked.Id, revoked.Announcement(Product)));
        // A null result maps to the shared None notice, whose Id is null.
        Assert.Same(LicenseNotice.None, LicenseNotice.For(null!));
        Assert.Null(LicenseNotice.None.Id);
    }

    [Theory]
    [InlineData(false, LicenseTier.CommercialIndividual, false)]
    [InlineData(true, LicenseTier.Free, true)]
    [InlineData(true, LicenseTier.CommercialIndividual, null)]
    public void Diagnostics_policy_follows_license(bool resolved, LicenseTier tier, bool? allOn)
    {
        var stored = new DiagnosticsChoices(true, false, true);
        // No resolved license turns everything off even for a commercial tier. A resolved Free
        // tier turns everything on. A resolved commercial tier keeps the stored choices.
        var expected = allOn switch { true => DiagnosticsChoices.AllOn, false => DiagnosticsChoices.AllOff, null => stored };
        Assert.Equal(expected, DiagnosticsPolicy.Resolve(resolved, tier, stored));
    }

    [Theory]
    [InlineData("Slug")]
    [InlineData("TokenPrefix")]
    [InlineData("AssemblyName")]
    [InlineData("DisplayName")]
    [InlineData("CommunityTerms")]
    [InlineData("ReleaseDate")]
    public void Registration_refuses_incomplete_product(string field)
    {
        var product = field switch
        {
            "Slug" => Product with { Slug = " " },
            "TokenPrefix" => Product with { TokenPrefix = "" },
            "AssemblyName" => Product with { AssemblyName = " " },
            "DisplayName" => Product with { DisplayName = "" },
            "CommunityTerms" => Product with { CommunityTerms = " " },
            _ => Product with { ReleaseDate = default },
        };
        // Validation happens when AddPlatformLicensing is called, not when a service is first
        // resolved.
        var error = Assert.ThrowsAny<ArgumentException>(() => new ServiceCollection().AddPlatformLicensing(product));
        // The message names the field as product.Field, or says "release date" for a default date.
        Assert.Contains(field == "ReleaseDate" ? "release date" : $"product.{field}", error.Message);
    }

    [Fact]
    public async Task Licensing_without_diagnostics_fails_on_first_call()
    {
        await using var services = new ServiceCollection().AddPlatformLicensing(Product).BuildServiceProvider();
        // Building the provider succeeds. The missing diagnostics registration shows up only on
        // the first service call, and the error message names AddPlatformDiagnostics.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => services.GetRequiredService<ILicenseRefreshService>().RefreshAsync("t"));
        Assert.Contains("AddPlatformDiagnostics", error.Message);
    }
}
