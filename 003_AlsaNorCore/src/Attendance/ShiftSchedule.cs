namespace AlsaNor.Core.Attendance;

/// <summary>
/// The punctuality rule, as pure logic. A record type, so it is tested without a database or a host.
/// A struct, because a schedule is two integers and <see cref="EndMinuteOfDay"/> - nothing worth a
/// heap node and the indirection that comes with one.
/// </summary>
public readonly record struct ShiftSchedule(int StartMinuteOfDay, int GraceMinutes, int? EndMinuteOfDay = null)
{
    /// <summary>
    /// Redeclared so the properties are init-settable and At can build the value with an object
    /// initializer.
    /// </summary>
    public int StartMinuteOfDay { get; init; } = StartMinuteOfDay;

    public int GraceMinutes { get; init; } = GraceMinutes;

    /// <summary>
    /// When the shift ends, or null for a shift that does not end at a point. A day-wide work
    /// window has no such point, so a departure is not classified there.
    /// </summary>
    public int? EndMinuteOfDay { get; init; } = EndMinuteOfDay;

    /// <summary>
    /// 1440; every minute-of-day value in this file must lie in 0..1439.
    /// </summary>
    public const int MinutesPerDay = 24 * 60;

    /// <summary>
    /// A shift with a start and grace only; its end stays null, so Classify returns null for it.
    /// </summary>
    public static ShiftSchedule At(int startMinuteOfDay, int graceMinutes)
    {
        if (startMinuteOfDay is < 0 or >= MinutesPerDay)
            throw new ArgumentOutOfRangeException(nameof(startMinuteOfDay), startMinuteOfDay,
                "A scheduled start is a minute of the local day, 0 to 1439.");
        // Zero grace is allowed and means no leeway at all.
        if (graceMinutes < 0)
            throw new ArgumentOutOfRangeException(nameof(graceMinutes), graceMinutes,
                "A negative grace would make an employee late before their shift started.");
        // The validated factories are the intended entry points; the positional constructor runs
        // none of these checks.
        return new()
        {
            StartMinuteOfDay = startMinuteOfDay,
            GraceMinutes = graceMinutes,
            EndMinuteOfDay = null,
        };
    }

    public static ShiftSchedule Between(int startMinuteOfDay, int endMinuteOfDay, int graceMinutes)
    {
        // Start and grace are checked first, so a bad start throws before the end is looked at.
        var schedule = At(startMinuteOfDay, graceMinutes);
        if (endMinuteOfDay is < 0 or >= MinutesPerDay)
            throw new ArgumentOutOfRangeException(nameof(endMinuteOfDay), endMinuteOfDay,
                "A scheduled end is a minute of the local day, 0 to 1439.");
        // An overnight shift is well-defined, start 22:00, end 06:00, measured walking forward
        // round midnight. Only a shift that starts and ends the same minute is ill-defined,
        // since that reads as a zero-length shift, which no caller means.
        if (endMinuteOfDay == startMinuteOfDay)
            throw new ArgumentOutOfRangeException(nameof(endMinuteOfDay), endMinuteOfDay,
                "A shift that ends the minute it starts is not a shift.");
        // The end may be earlier in the day than the start, which marks an overnight shift.
        return schedule with { EndMinuteOfDay = endMinuteOfDay };
    }
}

/// <summary>
/// Whether an attendance record opened on time, read once at the moment the record opens. The
/// durable record is the reading taken then, not a reading computed later against grace as it then
/// stands: re-reading the same minute against the current grace would rewrite that history.
/// </summary>
public readonly record struct AttendancePunctualityStamp(
    AttendancePunctuality Punctuality,
    int MinutesLate)
{
    /// <summary>Arabic, for the employee file, the team board, and the attendance log.</summary>
    public string LabelAr => Punctuality switch
    {
        AttendancePunctuality.Early => "مبكّر",
        AttendancePunctuality.Late =>
            string.Format(System.Globalization.CultureInfo.InvariantCulture, "متأخّر {0} دقيقة", MinutesLate),
        _ => "في الوقت",
    };

    /// <summary>
    /// The enum by name. English, because <c>LabelAr</c> is Arabic.
    /// </summary>
    public string Code => Punctuality.ToString();
}
