/*
 * Pairs a token-validity flag with a read-only list of employees.
 */
using AlsaNor.Attendance.Employees;

namespace AlsaNor.Attendance.CheckIn;

public sealed record AttendancePrepareResult(bool TokenValid, IReadOnlyList<Employee> Employees);
