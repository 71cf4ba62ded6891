/*
 * Result of a scan: success, expired, or already used.
 */
namespace AlsaNor.Attendance.Scanning;

public enum AttendanceScanOutcome
{
    Success,
    Expired,
    AlreadyUsed
}
