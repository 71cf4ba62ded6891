/*
 * Result of verifying an employee: valid, or the reason verification failed.
 */
namespace AlsaNor.Attendance.Employees;

public enum EmployeeVerificationOutcome
{
    Valid,
    WrongPin,
    Locked,
    NotFound,
    Inactive
}
