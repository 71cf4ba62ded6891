using System.Globalization;

namespace AlsaNor.Core.Time;

/// <summary>
/// One pharmacy, one calendar — the pharmacy's LOCAL day, because a pharmacy runs on its wall
/// clock and every business date on the ledger has to mean THAT day.
/// <para>
/// The business day rolls over at a fixed local wall-clock <b>cutoff</b>, NOT at midnight, so the
/// same dates come out offline and online. Default cutoff is 02:00: a sale at 01:30 still belongs
/// to yesterday — that is when pharmacies actually close.
/// </para>
/// <para>
/// The time source is an injected <see cref="IClock"/> and the zone an id resolved by
/// <see cref="FindZone"/>; offsets are read per call, so no DST table of its own is needed.
/// </para>
/// </summary>
public sealed class BusinessCalendar
{
    /// <summary>Default day cutoff — 120 minutes after local midnight.</summary>
    public const int DefaultDayCutoffMinutes = 120;

    /// <summary>Default zone, an IANA name (resolved per platform by <see cref="FindZone"/>).</summary>
    public const string DefaultTimeZoneId = "Asia/Baghdad";

    // Dates are exchanged as ISO text.
    private const string IsoDateFormat = "yyyy-MM-dd";

    private readonly IClock _clock;
    private readonly TimeZoneInfo _zone;
    private readonly int _dayCutoffMinutes;

    /// <param name="clock">injected time source — <see cref="SystemClock"/> in production.</param>
    /// <param name="timeZoneId">pharmacy zone id; <see cref="FindZone"/> maps it per platform.</param>
    /// <param name="dayCutoffMinutes">local wall-clock minutes-after-midnight at which the business day rolls over. Default <see cref="DefaultDayCutoffMinutes"/> (02:00). Must be in [0, 1440).</param>
    public BusinessCalendar(IClock clock, string timeZoneId = DefaultTimeZoneId,
        int dayCutoffMinutes = DefaultDayCutoffMinutes)
    {
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentException.ThrowIfNullOrWhiteSpace(timeZoneId);
        // Range-checked here: a cutoff of a whole day or more would shift the business date by a day or more.
        ArgumentOutOfRangeException.ThrowIfNegative(dayCutoffMinutes);
        // With the cutoff in [0, 1440), the business date is always either the local date or the
        // day before it.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(dayCutoffMinutes, 1440);

        _clock = clock;
        // The zone is resolved once; an unknown id throws here at construction rather than on the
        // first date query.
        _zone = FindZone(timeZoneId);
        _dayCutoffMinutes = dayCutoffMinutes;
    }

    /// <summary>Now as unix milliseconds (UTC), from the injected <see cref="IClock"/>.</summary>
    public long NowUnixMs() => _clock.UnixMillisecondsUtc();

    /// <summary>now in pharmacy LOCAL time — the human-facing calendar reading. NOT the business day; see <see cref="BusinessDate"/>.</summary>
    public string Today() => LocalNow().ToString(IsoDateFormat, CultureInfo.InvariantCulture);

    /// <summary>now's pharmacy business date (yyyy-MM-dd), rolled over at the day cutoff.</summary>
    public string BusinessDate() => BusinessLocal().ToString(IsoDateFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// The pharmacy business date of an arbitrary <paramref name="unixMs"/> instant —
    /// local time minus the day cutoff (the same rollover the sale date uses), so a
    /// sale and the movements it books always share a date.
    /// </summary>
    public string BusinessDateOf(long unixMs) => BusinessLocalOf(unixMs).ToString(IsoDateFormat, CultureInfo.InvariantCulture);

    /// <summary>the period key of the current business date, e.g. 202605 (cutoff applies).</summary>
    public string InvoicePeriodKey() => BusinessLocal().ToString("yyyyMM", CultureInfo.InvariantCulture);

    /// <summary>
    /// True when <paramref name="expiryDate"/> (ISO yyyy-MM-dd) is strictly before
    /// <paramref name="today"/> — an expired batch. Today itself is NOT expired: it
    /// is still good for the full day. An unparseable expiry date counts as expired.
    /// </summary>
    public static bool IsExpiredOn(string expiryDate, string today)
    {
        // Only blank input throws. A malformed "today" still throws from Parse below, while a
        // malformed expiry date counts as expired.
        ArgumentException.ThrowIfNullOrWhiteSpace(expiryDate);
        ArgumentException.ThrowIfNullOrWhiteSpace(today);
        var todayDate = Parse(today);
        // An expiry equal to today gives false, so a batch is sellable through its last printed
        // day.
        return !DateOnly.TryParseExact(expiryDate, IsoDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var expiry)
               || expiry < todayDate;
    }

    /// <summary>
    /// Whole days from <paramref name="today"/> to <paramref name="expiryDate"/> (both ISO yyyy-MM-dd): positive when the batch expires later, 0 on its last good day, and negative once expired. Inputs must parse.
    /// </summary>
    public static int DaysUntilExpiry(string expiryDate, string today)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(expiryDate);
        ArgumentException.ThrowIfNullOrWhiteSpace(today);
        // DayNumber subtraction is exact across month and year ends; with expiry 2026-03-01 and
        // today 2026-02-28, it returns 1. Unparseable input throws.
        return Parse(expiryDate).DayNumber - Parse(today).DayNumber;
    }

    /// <summary>last calendar day of a month (handles month ends and leap February).</summary>
    public static string LastDayOfMonth(int year, int month)
        => new DateOnly(year, month, DateTime.DaysInMonth(year, month)).ToString(IsoDateFormat, CultureInfo.InvariantCulture);

    /// <summary>pharmacy-local wall-clock reading of an instant (report times/hour-of-day; display — unlike <see cref="BusinessDateOf"/>, applies NO cutoff).</summary>
    public DateTimeOffset LocalCalendarOf(long unixMs) => LocalOf(unixMs);

    /// <summary>
    /// [since, until) unix-ms bounds of a local calendar month — for report/ledger queries on the
    /// PHARMACY calendar, NOT the day cutoff: a 01:00 sale belongs to the month its clock says.
    /// </summary>
    public (long Since, long Until) LocalCalendarMonthRange(int year, int month)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(month, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(month, 12);

        // The bounds are local wall-clock times with no cutoff applied, so a 01:00 sale on the 1st
        // falls in the new month here, even though its business date belongs to the previous
        // month.
        var startLocal = new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Unspecified);
        var endLocal = startLocal.AddMonths(1);
        // Each bound is converted with the offset in force at that moment, so a month spanning a
        // DST change still gets exact instants.
        return (ToUnixMs(startLocal), ToUnixMs(endLocal));
    }

    // A local wall-clock time read with the zone's offset at that time.
    private long ToUnixMs(DateTime local)
        => new DateTimeOffset(local, _zone.GetUtcOffset(local)).ToUnixTimeMilliseconds();

    private DateTimeOffset LocalNow() => LocalOf(_clock.UnixMillisecondsUtc());

    /// <summary>
    /// Pharmacy-local time of <paramref name="unixMs"/>; the canonical zone conversion.
    /// </summary>
    private DateTimeOffset LocalOf(long unixMs)
        => TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(unixMs), _zone);

    /// <summary>
    /// Pharmacy business time of <paramref name="unixMs"/>: local time minus the cutoff,
    /// so with 120 minutes 01:30 becomes 23:30 of the previous day and 02:30 becomes 00:30 of the same day.
    /// </summary>
    private DateTimeOffset BusinessLocalOf(long unixMs)
        => LocalOf(unixMs).AddMinutes(-_dayCutoffMinutes);

    /// <summary>
    /// Every business-date reading goes through BusinessLocalOf, so now-based and instant-based
    /// dates use the same rollover.
    /// </summary>
    private DateTimeOffset BusinessLocal() => BusinessLocalOf(_clock.UnixMillisecondsUtc());

    private static DateOnly Parse(string isoDate)
        => DateOnly.ParseExact(isoDate, IsoDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None);

    /// <summary>
    /// Resolve <paramref name="timeZoneId"/> on whatever OS the desk runs. Where the default IANA id
    /// ("Asia/Baghdad") is unknown, it falls back to the Windows id "Arabic Standard Time".
    /// Any OTHER unknown id still throws — a misconfiguration must stay loud, not silently remapped.
    /// </summary>
    public static TimeZoneInfo FindZone(string timeZoneId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(timeZoneId);
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        }
        catch (TimeZoneNotFoundException)
        {
            // Only the default id gets the Windows fallback; the comparison is ordinal, so a
            // differently cased default id still throws.
            if (string.Equals(timeZoneId, DefaultTimeZoneId, StringComparison.Ordinal))
                return TimeZoneInfo.FindSystemTimeZoneById("Arabic Standard Time");
            throw;
        }
    }
}

/// <summary>Production <see cref="IClock"/>: real system time.</summary>
public sealed class SystemClock : IClock
{
    public long UnixMillisecondsUtc() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
