/*
 * Lists every way a check-in can end: success, or the specific reason it was refused.
 */
namespace AlsaNor.Attendance.CheckIn;

public enum AttendanceCheckInOutcome
{
    Success,
    TokenInvalidOrExpired,
    WrongPin,
    Locked,
    AlreadyUsedToken,
    DuplicateDirection
}
