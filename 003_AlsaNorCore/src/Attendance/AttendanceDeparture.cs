using System.Globalization;

namespace AlsaNor.Core.Attendance;

/// <summary>How a closed attendance record's departure relates to the employee's shift.</summary>
public enum AttendanceDeparture
{
    /// <summary>Left at the shift's end, or before it inside the grace window.</summary>
    Completed = 0,
    /// <summary>Walked before the shift's end, past the grace window (<c>MinutesEarly</c>).</summary>
    LeftEarly = 1,
    /// <summary>
    /// Walked after the shift's end. An hour worked late is not an hour left early, and the two
    /// read completely differently on a payroll sheet.
    /// </summary>
    Overstayed = 2,
}

/// <summary>
/// The value stamped onto a record when it closes, and read off one that already has. The enum is
/// what the badge switches on; the minutes are what the row says ("انصرف مبكّرًا ٤٧ دقيقة").
/// The enum and the minutes travel together, so they are never passed around separately.
/// </summary>
public readonly record struct AttendanceDepartureStamp(
    AttendanceDeparture Departure,
    int MinutesEarly)
{
    /// <summary>Arabic, for the attendance log and the manager's screens.</summary>
    public string LabelAr => Departure switch
    {
        AttendanceDeparture.LeftEarly => string.Format(
            CultureInfo.InvariantCulture, "انصرف مبكّرًا {0} دقيقة", MinutesEarly),
        AttendanceDeparture.Overstayed => "بقي بعد الدوام",
        _ => "أكمل دوامه",
    };

    /// <summary>
    /// The enum by name. English, because <c>LabelAr</c> is Arabic.
    /// </summary>
    public string Code => Departure.ToString();
}
