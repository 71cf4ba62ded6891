namespace AlsaNor.Core.Attendance;

/// <summary>
/// What <see cref="AttendancePunctualityRule"/> made of an arrival (design 2.3c.2). A stored code outside this set &#8212; a punctuality
/// verdict from a newer server &#8212; is '<c>null</c>' to every reader; never a fourth verdict, and never a guess.
/// </summary>
public enum AttendancePunctuality
{
    /// <summary>Scanned before the shift's schedule.</summary>
    Early,

    /// <summary>
    /// Arrived within the shift start plus its grace; it carries zero minutes.
    /// </summary>
    OnTime,

    /// <summary>Scanned after shift start plus grace; <c>MinutesLate</c> is the size of the lateness.</summary>
    Late,
}
