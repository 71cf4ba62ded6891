namespace AlsaNor.Attendance.CheckIn;

/// <summary>
/// The outcome the clock-in page renders.
/// </summary>
public sealed record AttendanceCheckInResult(
    AttendanceCheckInOutcome Kind,
    string? EmployeeFullName = null,
    AttendanceDirection? Direction = null);
