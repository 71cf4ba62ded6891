namespace AlsaNor.Core.Attendance;

/// <summary>One weekday's shift within a <see cref="EmployeeRota"/>.</summary>
/// <param name="Weekday">0 = Sunday ... 6 = Saturday, the '<c>Day</c>' numbering the whole attendance surface uses.</param>
/// <param name="Schedule">The shift worked that day.</param>
public readonly record struct RotaDay(DayOfWeek Weekday, ShiftSchedule Schedule);

/// <summary>
/// One employee's weekly shift rota (design 2.3c.5): each '<em>Attendance</em>'-flagged staff member works a set of shifts, Sunday through Saturday, and the start they are
/// judged against is the day's scheduled start rather than one clock. Immutable and weekday-unique by construction &#8212; a rota names each
/// day at most once, and '<c>Empty</c>' is the honest rendering of a staff member with no rota set.
/// </summary>
public sealed class EmployeeRota
{
    // Index = weekday (DayOfWeek: 0 = Sunday ... 6 = Saturday), so a lookup is one array read with no mapping
    // table to drift.
    private readonly ShiftSchedule?[] _byWeekday;

    private EmployeeRota(ShiftSchedule?[] byWeekday) => _byWeekday = byWeekday;

    /// <summary>A rota built from its set days; each weekday may appear at most once.</summary>
    /// <exception cref="ArgumentException"/>
    public static EmployeeRota From(IEnumerable<RotaDay> days)
    {
        ArgumentNullException.ThrowIfNull(days);
        
        // There is one slot per DayOfWeek value, and a null slot means no shift that day.
        var byWeekday = new ShiftSchedule?[7];
        foreach (RotaDay day in days)
        {
            int index = (int)day.Weekday;
            // A cast integer can be any DayOfWeek value, so values outside 0..6 are refused here
            // instead of failing on the array index.
            if (index is < 0 or > 6)
            {
                throw new ArgumentOutOfRangeException(nameof(days), day.Weekday, "A weekday is 0 (Sunday) to 6 (Saturday).");
            }

            // A second entry for the same weekday throws rather than overwriting the first, which
            // keeps the rota weekday-unique.
            if (byWeekday[index] is not null)
            {
                throw new ArgumentException($"An employee has at most one shift per weekday; two were supplied for {day.Weekday}.", nameof(days));
            }

            byWeekday[index] = day.Schedule;
        }

        // Built only from this local array, so no caller holds a reference that could change the
        // rota later.
        return new EmployeeRota(byWeekday);
    }

    /// <summary>
    /// The shift worked on <paramref name="weekday"/>, or '<c>null</c>' when none is set for that day &#8212; a day off, or a weekday outside the rota entirely.
    /// </summary>
    public ShiftSchedule? For(DayOfWeek weekday)
    {
        int index = (int)weekday;
        // An out-of-range weekday reads as no shift instead of throwing, unlike From.
        return index is < 0 or > 6 ? null : _byWeekday[(int)weekday];
    }

    /// <summary>The one rota that is genuinely empty &#8212; cached immutable rather than allocated on every call (an empty rota is the common case).</summary>
    public static EmployeeRota Empty { get; } = new(new ShiftSchedule?[7]);

    /// <summary>True when no day on the rota names a shift.</summary>
    public bool IsEmpty => Array.TrueForAll(_byWeekday, slot => slot is null);

    /// <summary>The rota flattened to its set days, Sunday first, for the store and the wire to serialise without caring how the rota stores itself.</summary>
    public IReadOnlyList<RotaDay> Days => Enumerable.Range(0, 7)
                                                    .Where(index => _byWeekday[index] is not null)
                                                    .Select(index => new RotaDay((DayOfWeek)index, _byWeekday[index]!.Value))
                                                    .ToList();

    /// <summary>
    /// The verdict and minutes a named arrival carries under the day's own schedule &#8212; '<c>null</c>' when no shift is set for that day, which is the ledger's
    /// punctuality-unknown arrival (2.3c.5), never an '<c>Early</c>' the rule could invent from somebody's afternoon-days schedule.
    /// </summary>
    public AttendancePunctualityStamp? Classify(DayOfWeek weekday, int arrivalMinuteOfDay)
    {
        ShiftSchedule? schedule = For(weekday);
        // With no shift that day the result is null, never a verdict made from another day's
        // schedule.
        return schedule is null ? null : AttendancePunctualityRule.Classify(schedule.Value, arrivalMinuteOfDay);
    }
}
