/*
 * Distinguishes the two directions of an attendance event: In and Out.
 */
namespace AlsaNor.Attendance.CheckIn;

public enum AttendanceDirection
{
    In,
    Out
}
