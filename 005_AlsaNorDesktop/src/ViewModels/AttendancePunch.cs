using AlsaNor.Attendance.CheckIn;
using AlsaNor.Core.Attendance;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>Display-ready row in the punch list.</summary>
public sealed record AttendancePunch(
    Guid Id,
    DateTimeOffset LocalTime,
    AttendanceDirection Direction,
    AttendancePunctualityStamp? Punctuality,
    AttendanceDepartureStamp? Departure);
