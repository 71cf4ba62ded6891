using AlsaNor.Attendance.CheckIn;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>إشعارٌ حضورٍ للعرض في بنر التطبيق.</summary>
public sealed record AttendanceNotificationItem(
    string EmployeeFullName,
    AttendanceDirection Direction,
    long OccurredAtUnixMs)
{
    /// <summary>نصّ الاتّجاه بالعربية.</summary>
    public string DirectionArabic => Direction switch
    {
        AttendanceDirection.In => "حضور",
        _ => "انصراف",
    };

    /// <summary>تنسيق الوقت محلّيًا.</summary>
    public string TimeDisplay => DateTimeOffset.FromUnixTimeMilliseconds(OccurredAtUnixMs)
        .ToLocalTime()
        .ToString("HH:mm:ss");
}
