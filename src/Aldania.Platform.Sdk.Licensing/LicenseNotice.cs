using System.Globalization;

namespace Aldania.Platform.Sdk.Licensing;

/// <summary>
/// What a product owes its person about their license standing. Rendered by any
/// product that chooses to notify, never by the SDK on its own.
/// </summary>
public sealed record LicenseNotice(LicenseNoticeKind Kind, DateTime? SubscriptionEnd = null)
{
    public static LicenseNotice None { get; } = new(LicenseNoticeKind.None);

    /// <summary>
    /// Revocation wins over any token result; a null result yields None.
    /// </summary>
    public static LicenseNotice For(LicenseValidationResult result, bool revoked = false)
    {
        if (revoked)
        {
            return new(LicenseNoticeKind.Revoked);
        }

        // A valid token in grace standing pends renewal; the end date is kept so the deadline can
        // be shown.
        if (result?.Status == LicenseStatus.Valid && result.Standing == LicenseStanding.Grace)
        {
            return new(LicenseNoticeKind.RenewalPending, result.SubscriptionEnd);
        }

        // A license that reached the machine but is no longer validly covered.
        return result?.Status is LicenseStatus.VersionNotCovered
            ? new(LicenseNoticeKind.Ended, result.SubscriptionEnd)
            : None;
    }

    /// <summary>
    /// What occurred: the kind, plus the dated facts it rests on so a later
    /// occurrence is a distinct event.
    /// </summary>
    public string Id => Kind is LicenseNoticeKind.None
        ? null
        : SubscriptionEnd is { } end ? $"{Kind}:{end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}" : Kind.ToString();

    /// <summary>
    /// Returns null for None, so callers must skip announcing it.
    /// </summary>
    public string Announcement(LicenseProduct product) => Kind switch
    {
        LicenseNoticeKind.RenewalPending => GraceEnds is { } ends
            ? $"Your {product.DisplayName} license period has ended and its renewal has not arrived. {product.DisplayName} stays licensed until {Day(ends)} and keeps checking for it."
            : $"Your {product.DisplayName} license period has ended and its renewal has not arrived. {product.DisplayName} keeps checking for it.",
        LicenseNoticeKind.Ended => $"Your {product.DisplayName} Commercial license has ended. {product.CommunityTerms}",
        LicenseNoticeKind.Revoked => $"Your {product.DisplayName} license is no longer active. {product.CommunityTerms}",
        _ => null,
    };

    /// <summary>
    /// Rounds partial days up and never goes below zero: grace ending in 2.1 days gives 3, an ended
    /// grace gives 0. Zero too without an end date.
    /// </summary>
    public int DaysLeft(DateTime utcNow) => Kind is LicenseNoticeKind.RenewalPending && GraceEnds is { } ends
        ? Math.Max(0, (int)Math.Ceiling((ends - utcNow).TotalDays)) : 0;

    /// <summary>
    /// The line a profile menu shows while the notice still holds.
    /// </summary>
    public string StatusText(DateTime utcNow) => Kind switch
    {
        LicenseNoticeKind.RenewalPending => DaysLeft(utcNow) switch
        {
            0 => "License renewal pending",
            1 => "License renewal pending, 1 day left",
            var days => $"License renewal pending, {days} days left",
        },
        LicenseNoticeKind.Ended or LicenseNoticeKind.Revoked => "Commercial license ended",
        _ => null,
    };

    /// <summary>
    /// SubscriptionEnd plus the seven-day grace period; an end on 1 March gives 8 March.
    /// </summary>
    private DateTime? GraceEnds => SubscriptionEnd is { } end ? end + LicensePolicy.GracePeriod : null;

    /// <summary>
    /// Invariant culture keeps month names in English whatever the machine locale is.
    /// </summary>
    private static string Day(DateTime utc) => utc.ToString("MMM d", CultureInfo.InvariantCulture);
}
