using System.Globalization;
using AlsaNor.Core.Time;
using AlsaNor.Data.Sync;

namespace AlsaNor.Desktop.Services;

/// <summary>
/// The billing reading backing <see cref="ILicenceState"/>, taken from the freshest host standing or, failing
/// that, the last lease stored by the sync loop (<see cref="LicenceStore"/>).
/// </summary>
/// <remarks>
/// <para><b>Read locally, never asked live:</b> a lapsed lease is detected from the stored lease date once it
/// runs out.</para>
/// <para>A stored snapshot that is not verified reads as lapsed; no snapshot at all reads as active.</para>
/// </remarks>
public sealed class LicenceState : ILicenceState
{
    /// <summary>The window inside which a still-paying host sees "ending".</summary>
    public const long EndingWindowMs = 3L * 24 * 60 * 60 * 1000;

    public const string LapsedAr = "انتهى اشتراك الصيدلية: التقارير والتصدير والويب مقفلة حتى التجديد. البيع مستمرّ كالمعتاد.";
    public const string SuspendedAr = "حساب الصيدلية موقوف: التقارير والتصدير والويب مقفلة. البيع مستمرّ كالمعتاد. تواصل مع الدعم.";
    public const string ClosedAr = "حساب الصيدلية مغلق: المزامنة والويب متوقّفان، والتقارير والتصدير مقفلة. تواصل مع الدعم.";
    public const string LockedLapsedAr = "التقارير والتصدير مقفلة لأن اشتراك الصيدلية انتهى. البيع مستمرّ؛ جدّد الاشتراك لفتحها.";
    public const string LockedClosedAr = "التقارير والتصدير مقفلة لأن حساب الصيدلية مغلق أو موقوف. البيع مستمرّ؛ تواصل مع الدعم.";

    // Date phrase pieces of the ending line.
    private const string DayPluralAr = " أيام";
    private const string InDaysAr = "خلال ";
    private const string Today1Ar = "اليوم";

    private readonly LicenceStore _store;
    private readonly IClock _clock;
    private (string Status, long? PaidUntilUnixMs)? _host;

    public LicenceState(LicenceStore store, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(clock);
        _store = store;
        _clock = clock;
    }

    /// <summary>
    /// Level, StateAr and LockedAr each run Evaluate again against the clock, so two reads can
    /// straddle a boundary.
    /// </summary>
    public LicenceLevel Level => Evaluate().Level;

    // The lapsed/closed split is about WHY the reads are down - both lock them.
    public bool LocksReports => Level is LicenceLevel.Lapsed or LicenceLevel.Closed;

    public string StateAr => Evaluate().StateAr;

    /// <summary>
    /// Suspended maps to Lapsed but is still shown the closed-or-suspended lock text.
    /// </summary>
    public string LockedAr => Level != LicenceLevel.Closed && !IsSuspended()
        ? LockedLapsedAr
        : LockedClosedAr;

    /// <summary>
    /// Applies freshly observed host standing, which then takes precedence over the stored snapshot.
    /// <c>"closed"</c> and <c>"suspended"</c> lock the reports; <c>paidUntil</c> drives the ending bar.
    /// </summary>
    public void ApplyHostStanding(string status, long? paidUntilUnixMs)
    {
        ArgumentNullException.ThrowIfNull(status);
        _host = (status, paidUntilUnixMs);
    }

    private bool IsSuspended()
    {
        // A host standing, once applied, wins over the stored status here, as it does in Evaluate.
        var status = _host?.Status ?? _store.Current?.Status;
        return string.Equals(status, "suspended", StringComparison.Ordinal);
    }

    private (LicenceLevel Level, string StateAr) Evaluate()
    {
        var nowMs = _clock.UnixMillisecondsUtc();

        if (_host is { } host)
        {
            // With host standing there is no lease date, so paidUntil doubles as the lease limit;
            // a null paidUntil never lapses on time.
            return Evaluate(host.Status, host.PaidUntilUnixMs, host.PaidUntilUnixMs ?? long.MaxValue, nowMs);
        }

        var snapshot = _store.Current;
        if (snapshot is null)
        {
            return (LicenceLevel.Active, string.Empty);
        }

        // An unverified snapshot is Lapsed regardless of its status or dates.
        if (!snapshot.Verified)
        {
            return (LicenceLevel.Lapsed, LapsedAr);
        }

        return Evaluate(snapshot.Status, snapshot.PaidUntilUnixMs, snapshot.LeaseUntilUnixMs, nowMs);
    }

    /// <summary>Classifies a standing: closed, suspended, lease run out, ending soon, or active.</summary>
    public static (LicenceLevel Level, string StateAr) Evaluate(string status, long? paidUntilMs, long leaseUntilMs, long nowMs)
    {
        if (string.Equals(status, "closed", StringComparison.Ordinal))
        {
            return (LicenceLevel.Closed, ClosedAr);
        }

        if (string.Equals(status, "suspended", StringComparison.Ordinal))
        {
            return (LicenceLevel.Lapsed, SuspendedAr);
        }

        // The check is strict: at exactly leaseUntil the lease still counts as live.
        if (nowMs > leaseUntilMs)
        {
            return (LicenceLevel.Lapsed, LapsedAr);
        }

        // A paidUntil already past still lands here when the lease has not run out, and the day
        // count is clamped to zero.
        if (paidUntilMs is { } paidUntil && paidUntil - nowMs <= EndingWindowMs)
        {
            // Days round up: 1.2 days left (103,680,000 ms) reads as 2; anything up to one day
            // reads as today.
            var daysLeft = Math.Max(0L, (long)Math.Ceiling((paidUntil - nowMs) / 86_400_000.0));
            var date = DateTimeOffset.FromUnixTimeMilliseconds(paidUntil)
                .ToLocalTime()
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var datePhrase = daysLeft <= 1L
                ? Today1Ar
                : InDaysAr + daysLeft.ToString(CultureInfo.InvariantCulture) + DayPluralAr;

            return (LicenceLevel.Ending,
                "ينتهي اشتراك الصيدلية " + datePhrase + " (" + date
                + "). جدّد الاشتراك لتبقى التقارير والويب مفتوحة؛ البيع لا يتوقّف.");
        }

        return (LicenceLevel.Active, string.Empty);
    }
}
