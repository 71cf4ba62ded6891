namespace AlsaNor.Core.Attendance;

/// <summary>
/// Whether an attendance record closed inside its employee's shift, read once at the moment the
/// record closes, so the reading of a record does not change afterwards. It is compared against
/// the grace that applied back then, which means widening the grace later does not rewrite what was said.
/// </summary>
public static class AttendanceDepartureRule
{
    /// <summary>
    /// The class of this departure, measured against this employee's own shift end. Null where
    /// the shift has none (<see cref="ShiftSchedule.EndMinuteOfDay"/>), since then there is no
    /// single point to be early or late against.
    /// </summary>
    public static AttendanceDepartureStamp? Classify(ShiftSchedule schedule, int departureMinuteOfDay)
    {
        // Checked before the schedule so a bad minute throws even when the shift has no end.
        if (departureMinuteOfDay is < 0 or >= ShiftSchedule.MinutesPerDay)
            throw new ArgumentOutOfRangeException(nameof(departureMinuteOfDay), departureMinuteOfDay,
                "A departure is a minute of the local day, 0 to 1439.");
        if (schedule.EndMinuteOfDay is not { } end) return null;

        // Signed and shortest-way-round: a 22:00-06:00 night shift walked at 10:30 is 4h30m past
        // its end, not 19.5h before it.
        var forward = ((departureMinuteOfDay - end) % ShiftSchedule.MinutesPerDay + ShiftSchedule.MinutesPerDay)
            % ShiftSchedule.MinutesPerDay;
        // Folds the 0..1439 forward distance into -720..719. Example: end 06:00 (360), departure
        // 10:30 (630) gives 270, overstayed; departure 05:00 (300) gives 1380, then -60, an hour
        // early.
        if (forward >= ShiftSchedule.MinutesPerDay / 2) forward -= ShiftSchedule.MinutesPerDay;

        // Even one minute past the end counts as overstaying; leaving exactly at the end gives 0
        // and falls through to Completed.
        if (forward > 0) return new(AttendanceDeparture.Overstayed, 0);

        var early = -forward;
        // Grace is inclusive: with 10 minutes of grace, leaving 10 minutes early is still
        // Completed.
        return early <= schedule.GraceMinutes
            ? new(AttendanceDeparture.Completed, 0)
            : new(AttendanceDeparture.LeftEarly, early);
    }

    /// <summary>
    /// The reading off a stored record. Its shift may have since changed, but the reading taken while
    /// it was in force is what was owed, and is what is returned; an absent or unknown code
    /// returns null.
    /// </summary>
    public static AttendanceDepartureStamp? FromStored(string? code, long? minutesEarly) => code switch
    {
        "LeftEarly" => new(
            AttendanceDeparture.LeftEarly, minutesEarly is > 0 and var m ? (int)m : 0),
        "Completed" => new(AttendanceDeparture.Completed, 0),
        "Overstayed" => new(AttendanceDeparture.Overstayed, 0),
        _ => null,
    };
}
