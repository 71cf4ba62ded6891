/*
 * Lists every way an enrolment can end: enrolled, or the specific reason it was refused.
 */
namespace AlsaNor.Attendance.CheckIn;

public enum AttendanceEnrolOutcome
{
    Enrolled,
    TokenInvalidOrExpired,
    WrongPin,
    Locked,
    PossessionNotProven,
    KeyAlreadyEnrolled
}
