/*
 * Display rows for the staff screens wrap attendance and HR records and expose ready-made Arabic
 * text properties. StaffArabic supplies the weekday, month and clock formatting that the rows
 * share. Numbers are formatted with the invariant culture, so digits stay Western whatever the
 * machine's locale.
 */
using AlsaNor.Attendance.CheckIn;
using AlsaNor.Core;
using AlsaNor.Core.Attendance;
using AlsaNor.Core.Hr;
using AlsaNor.Data.Hr;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>هويّة في كشك الحضور مع اسم الموظّف المرتبطة به إن وُجد.</summary>
public sealed record KioskIdentityRow(KioskIdentity Identity, string BoundToNameAr)
{
    public System.Guid Id => Identity.Id;

    public string LabelAr
    {
        get
        {
            // There are three cases: no bound employee, bound to a known name, or bound to an ID
            // whose name came through empty.
            var bound = Identity.HrEmployeeId is null
                ? $"{Identity.FullName} — غير مرتبطة"
                : BoundToNameAr.Length > 0 ? $"{Identity.FullName} — مرتبطة بـ{BoundToNameAr}"
                                           : $"{Identity.FullName} — مرتبطة بموظف غير معروف";
            // The disabled marker is appended after the binding text, so an inactive identity
            // still shows whom it is bound to.
            return Identity.IsActive ? bound : $"{bound} · مُعطّلة";
        }
    }
}

/// <summary>بصمة حضور في الكشف بتاريخها ووقتها واتّجاهها وانضباطها.</summary>
public sealed record AttendanceSheetRow(AttendancePunch Punch)
{
    public string DateAr => Punch.LocalTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    public string TimeAr => Punch.LocalTime.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);

    public string DirectionAr => Punch.Direction is AttendanceDirection.In ? "دخول" : "خروج";

    /// <summary>
    /// Falls back to the departure label, then to a no-shift text, when the punch has neither
    /// assessment.
    /// </summary>
    public string PunctualityAr =>
        Punch.Punctuality?.LabelAr ?? Punch.Departure?.LabelAr ?? "بلا دوام مسجَّل";
}

/// <summary>يوم من الجدول الأسبوعيّ مع مناوبته أو راحته.</summary>
public sealed record RotaDayRow(System.DayOfWeek Weekday, ShiftSchedule? Schedule)
{
    public string DayAr => StaffArabic.Weekday(Weekday);

    /// <summary>
    /// A shift starting at minute 510 with 10 grace minutes reads "08:30 (سماح 10 د)". A null
    /// schedule marks a rest day.
    /// </summary>
    public string ShiftAr => Schedule is { } shift
        ? $"{StaffArabic.MinuteOfDay(shift.StartMinuteOfDay)} (سماح {shift.GraceMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture)} د)"
        : "راحة";
}

/// <summary>قيد في سجلّ العقوبات مع مبلغ الخصم إن وُجد.</summary>
public sealed record DisciplineRow(DisciplineRecord Record)
{
    public string LevelAr => DisciplineLadder.LabelAr(Record.Level);

    public string ReasonAr => Record.ReasonAr;

    public string DateAr => Record.BusinessDate;

    /// <summary>
    /// Only Penalty-level records show a charge state, and a zero amount reads as no amount before
    /// IsCharged is checked.
    /// </summary>
    public string ChargedAr => Record.Level is DisciplineLevel.Penalty
        ? Record.PenaltyMinor == 0 ? "بلا مبلغ" : Record.IsCharged ? "خُصمت" : "لم تُخصم بعد"
        : "—";

    public string PenaltyAr => Record.PenaltyMinor == 0
        ? "—" : MoneyText.FormatWholeDinars(Money.FromMilli(Record.PenaltyMinor)) + " د.ع";
}

/// <summary>بند في قسيمة الراتب بنوعه ومصدره ومبلغه.</summary>
public sealed record PayslipLineRow(PayslipLine Line)
{
    /// <summary>
    /// Kinds outside the mapped values are shown raw rather than hidden.
    /// </summary>
    public string KindAr => Line.Kind switch
    {
        "Deduction" => "خصم",
        "Addition" => "إضافة",
        _ => Line.Kind,
    };

    public string SourceAr => Line.Source switch
    {
        "Discipline" => "انضباط",
        "Advance" => "سلفة",
        "Bonus" => "مكافأة",
        "Manual" => "يدوي",
        _ => Line.Source,
    };

    public string AmountAr => MoneyText.FormatWholeDinars(Money.FromMilli(Line.AmountMinor)) + " د.ع";

    public string NoteAr => Line.NoteAr;
}

internal static class StaffArabic
{
    /// <summary>
    /// The order follows System.DayOfWeek, where Sunday is 0, so the enum value indexes the array
    /// directly.
    /// </summary>
    private static readonly string[] Weekdays =
        ["الأحد", "الاثنين", "الثلاثاء", "الأربعاء", "الخميس", "الجمعة", "السبت"];

    private static readonly string[] Months =
        ["كانون الثاني", "شباط", "آذار", "نيسان", "أيار", "حزيران", "تمّوز", "آب", "أيلول",
         "تشرين الأوّل", "تشرين الثاني", "كانون الأوّل"];

    public static string Weekday(System.DayOfWeek weekday) => Weekdays[(int)weekday];

    /// <summary>
    /// The month is 1-based, and a value outside 1 to 12 throws IndexOutOfRangeException.
    /// </summary>
    public static string Month(int year, int month) =>
        $"{Months[month - 1]} {year.ToString(System.Globalization.CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Minute 510 gives "08:30". The value is not wrapped, so 1440 would print "24:00".
    /// </summary>
    public static string MinuteOfDay(int minuteOfDay) =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{minuteOfDay / 60:00}:{minuteOfDay % 60:00}");
}
