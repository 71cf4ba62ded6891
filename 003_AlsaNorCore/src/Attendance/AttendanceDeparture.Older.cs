namespace AlsaNor.Core.Attendance;

/// <summary>What a departure made of the shift.</summary>
public enum AttendanceDeparture
{
    /// <summary>
    /// The explicit numbers are the integer values; renumbering changes the meaning of stored
    /// departures.
    /// </summary>
    LeftEarly = 0,
    Completed = 1,
    Overstayed = 2,
}
