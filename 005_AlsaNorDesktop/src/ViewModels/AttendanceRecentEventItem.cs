using AlsaNor.Attendance.CheckIn;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// بند اللقطة الحيّة (حضور/انصراف) بالعربيّة دون إعادة استعلام: يُملأ مرّة واحدة عند اللحظة.
/// ليس صفّاً من
/// (<see cref="AttendanceEventRecord"/>) — للعرض لا للنموذج.
/// </summary>
public sealed record AttendanceRecentEventItem(string EmployeeFullName, AttendanceDirection Direction, long OccurredAtUnixMs)
{
    /// <summary>حضور/انصراف.</summary>
    /// <returns>حضور | انصراف.</returns>
    public string DirectionArabic => Direction == AttendanceDirection.In ? "حضور" : "انصراف";

    /// <summary>ساعة بالتوقيت المحليّ.</summary>
    /// <returns>HH:mm:ss.</returns>
    public string TimeDisplay
    {
        get
        {
            // The time is converted to local time each time it is read, so it follows the
            // machine's current time zone and not the zone at the moment of capture.
            var dto = DateTimeOffset.FromUnixTimeMilliseconds(OccurredAtUnixMs).ToLocalTime();
            // No culture is passed, so the digits and separators follow the current culture,
            // unlike the invariant formatting in the records view.
            return dto.ToString("HH:mm:ss");
        }
    }

    /// <summary>يبني سطر عرض من الحدث.</summary>
    /// <param name="record">الحدث المحفوظ.</param>
    /// <returns>البند.</returns>
    public static AttendanceRecentEventItem FromRecord(AttendanceEventRecord record)
    {
        // Only the name, direction and time are copied. Later changes to the record are not
        // reflected in an item that already exists.
        return new(record.EmployeeFullName, record.Direction, record.OccurredAtUnixMs);
    }
}
