namespace AlsaNor.Core.Attendance;

/// <summary>
/// The single rule that classifies an arrival, carried on both sides of the wire (design 2.3c.2): the device classifies at scan time and
/// signs the verdict inside the record, and the server authors an identical stamp only when the closing scan returns no sign from a device older than 2.3.0. One
/// rule, because a side that disagrees about whether someone was late corrupts no salary either way, but produces a bill nobody can reconstruct.
/// </summary>
public static class AttendancePunctualityRule
{
    /// <summary>Classifies an arrival from the shift schedule alone &#8212; the only schedule the rule is permitted to know about.</summary>
    public static AttendancePunctualityStamp Classify(ShiftSchedule schedule, int arrivalMinuteOfDay)
    {
        // The rule works in minutes of one local day (0 to 1439), so anything outside that range
        // is refused rather than wrapped.
        if (arrivalMinuteOfDay is < 0 or >= 1 * 24 * 60)
        {
            throw new ArgumentOutOfRangeException(nameof(arrivalMinuteOfDay), arrivalMinuteOfDay, "An arrival is a minute of the local day, 0 to 1439.");
        }

        // Across midnight (a night shift arriving at 00:20 for a 22:00 start) minutes late has to read '140', not
        // '-1300'; the remainder de-aliases the two, and the fold puts an arrival up to twelve hours early on the negative side instead of the positive one.
        int minutesLate = ((arrivalMinuteOfDay - schedule.StartMinuteOfDay) % (1 * 24 * 60) + (1 * 24 * 60)) % (1 * 24 * 60);
        // This fold keeps the result within -720..719. For a 22:00 start (1320), a 20:00 arrival
        // first reads 1320 and folds to -120, which is Early. An arrival exactly twelve hours
        // after the start (720) also folds to -720, so it reads Early.
        if (minutesLate >= 12 * 60)
        {
            minutesLate -= 1 * 24 * 60;
        }

        // An early arrival always carries zero minutes; only Late carries a count.
        if (minutesLate < 0)
        {
            return new AttendancePunctualityStamp(AttendancePunctuality.Early, 0);
        }

        // The grace limit is inclusive. With 5 grace minutes, an arrival 5 minutes after the start
        // is OnTime and one 6 minutes after is Late with 6.
        return minutesLate > schedule.GraceMinutes
            ? new AttendancePunctualityStamp(AttendancePunctuality.Late, minutesLate)
            : new AttendancePunctualityStamp(AttendancePunctuality.OnTime, 0);
    }

    /// <summary>The stamp a ledger row carries; '<c>null</c>' for a row recorded before the column existed or with a code outside the known set.</summary>
    public static AttendancePunctualityStamp? FromStored(string? code, long? minutesLate) => code switch
    {
        "Early" => new AttendancePunctualityStamp(AttendancePunctuality.Early, 0),
        "OnTime" => new AttendancePunctualityStamp(AttendancePunctuality.OnTime, 0),
        "Late" => new AttendancePunctualityStamp(AttendancePunctuality.Late, (int)Math.Clamp(minutesLate ?? 0, 0, int.MaxValue)),

        _ => null,
    };
}
