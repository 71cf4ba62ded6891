/*
 * Holds one calendar month's attendance punches, tagged with their year and month.
 */
using System.Collections.Generic;
using AlsaNor.Attendance.CheckIn;

namespace AlsaNor.Desktop.ViewModels;

public sealed record MonthlyAttendance(
    int Year,
    int Month,
    IReadOnlyList<AttendancePunch> Punches);
