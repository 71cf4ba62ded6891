/*
 * Result of writing an attendance event: stored, token already used, or duplicate direction.
 */
namespace AlsaNor.Attendance.CheckIn;

public enum AttendanceEventWriteOutcome
{
    Success,
    AlreadyUsedToken,
    DuplicateDirection
}
