namespace AlsaNor.Data.Integrity;

/// <summary>
/// When a scheduled background pass is due. A pure function of its inputs rather than of the
/// clock, the drawer or the database: <see cref="IsDue"/> reads no ambient state.
/// <para>
/// Both intervals are gaps between successive passes, measured from the pass's own
/// <c>started_at_utc</c> rather than from when it finished.
/// </para>
/// </summary>
public static class IntegrityAuditSchedule
{
    /// <summary>
    /// How often the scheduler asks whether a pass is due.
    /// </summary>
    public const int PollIntervalMs = 300_000; // 5 minutes

    /// <summary>
    /// The gap between passes while no cash session is open: six hours.
    /// </summary>
    public const long QuietIntervalMs = 21_600_000L;

    /// <summary>
    /// The gap between passes while a cash session is open: one day.
    /// </summary>
    public const long BusyIntervalMs = 86_400_000L;

    /// <summary>
    /// The <c>trigger_reason</c> a scheduled pass is recorded under.
    /// </summary>
    public const string TriggerReason = "Scheduled";

    /// <summary>
    /// <paramref name="lastRunAtUtc"/> is when the newest <b>scheduled</b> pass of the kind being
    /// asked about began, or null when no such pass exists. A future-dated entry is due.
    /// </summary>
    public static bool IsDue(long nowUtcMs, long? lastRunAtUtc, bool drawerIsOpen)
    {
        // No scheduled pass of this kind has ever been recorded, so the first turn that asks runs
        // it.
        if (lastRunAtUtc is not { } last) return true;

        long elapsed = nowUtcMs - last;
        // A start time later than now means the clock moved back or the row is future-dated;
        // running is preferred over waiting out an interval that may never end.
        if (elapsed < 0) return true;

        // The gap is longer while a drawer is open: with last at 0 and now at 21_600_000, a quiet
        // till is due but an open one waits until 86_400_000.
        return elapsed >= (drawerIsOpen ? BusyIntervalMs : QuietIntervalMs);
    }
}
