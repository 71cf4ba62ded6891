/*
 * Carries one recorded attendance event to event subscribers: the employee's id and full name, the
 * direction, and the moment it occurred as a long count of Unix milliseconds.
 */
namespace AlsaNor.Attendance.CheckIn;

public sealed class AttendanceRecordedEventArgs(Guid employeeId, string employeeFullName,
    AttendanceDirection direction, long occurredAtUnixMs) : EventArgs
{
    public Guid EmployeeId { get; } = employeeId;
    public string EmployeeFullName { get; } = employeeFullName;
    public AttendanceDirection Direction { get; } = direction;
    public long OccurredAtUnixMs { get; } = occurredAtUnixMs;
}
