using System.Globalization;
using AlsaNor.Attendance.CheckIn;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// سطر من سجلّ الحضور مستوٍ للعرض — معرَّب.
/// <see cref="AttendanceEventRecord"/> نموذج تخزين؛ هنا
/// تُحسب التسميات العربيّة والنغمة لا في القيد.
/// </summary>
public sealed class AttendanceRecordLine
{
    /// <param name="record">الحركة.</param>
    public AttendanceRecordLine(AttendanceEventRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // The stored record is held as it is. All labels are computed on each read, and nothing is
        // cached.
        Record = record;
    }

    /// <summary>الحركة الأصليّة.</summary>
    /// <returns>سجلّ الحضور.</returns>
    public AttendanceEventRecord Record
    {
        get;
    }

    /// <summary>اسم الموظّف.</summary>
    /// <returns>الاسم الكامل.</returns>
    public string NameAr => Record.EmployeeFullName;

    /// <summary>اتّجاه الحركة.</summary>
    /// <returns>دخول | خروج.</returns>
    public string DirectionAr => Record.Direction == AttendanceDirection.In ? "دخول" : "خروج";

    /// <summary>اليوم بالتوقيت المحليّ.</summary>
    /// <returns>yyyy-MM-dd.</returns>
    public string DayText => Local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>ساعة.</summary>
    /// <returns>HH:mm.</returns>
    public string TimeText => Local.ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>«−٣ د» أو «ملتزم» — نصّ السجلّ في الموضع لا يُعاد عدّه.</summary>
    /// <returns>نصّ الصواب.</returns>
    public string PunctualityAr => Record.PunctualityAr;

    /// <summary>المتأخّر تحذيراً، والملتزم سليماً، وما لا دوام له محايداً.</summary>
    /// <returns>نغمة العرض.</returns>
    public string PunctualityTone => Record.Punctuality switch
    {
        null => "Neutral",
        { MinutesLate: > 0 } => "Warn",
        _ => "Ok",
    };

    /// <summary>الكشك أو يدويّ.</summary>
    /// <returns>كشك | يدويّ.</returns>
    public string SourceAr => Record.Source switch
    {
        "Kiosk" => "كشك",
        "Manual" => "يدويّ",
        _ => Record.Source,
    };

    /// <summary>ساعة السجلّ بالتوقيت المحليّ.</summary>
    /// <returns>التاريخ والساعة.</returns>
    private DateTime Local => DateTimeOffset
        .FromUnixTimeMilliseconds(Record.OccurredAtUnixMs)
        .ToLocalTime()
        .DateTime;
}
