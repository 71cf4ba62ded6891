namespace AlsaNor.Attendance.Employees;

/// <summary>
/// Attendance-side clock-in employee record. PINs are not stored here.
/// </summary>
public sealed record Employee(
    Guid Id,
    string FullName,
    bool IsActive,
    long CreatedAtUnixMs,
    Guid? HrEmployeeId = null);
