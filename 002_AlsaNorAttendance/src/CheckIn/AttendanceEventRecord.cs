using AlsaNor.Core.Attendance;

namespace AlsaNor.Attendance.CheckIn;

/// <summary>
/// A stored punch. The two stamps are optional; a row with neither still records raw times.
/// </summary>
public sealed record AttendanceEventRecord(
    Guid Id,
    Guid EmployeeId,
    string EmployeeFullName,
    AttendanceDirection Direction,
    long OccurredAtUnixMs,
    string Source,
    string? RemoteIp,
    AttendancePunctualityStamp? Punctuality = null,
    AttendanceDepartureStamp? Departure = null)
{
    /// <summary>
    /// What to show a person about this punch's timing. Falls back to a
    /// fixed label when neither an arrival nor a departure stamp is present.
    /// </summary>
    public string PunctualityAr =>
        Punctuality?.LabelAr ?? Departure?.LabelAr ?? "بلا دوام مسجَّل";
}

public sealed record AttendanceEnrolResult(AttendanceEnrolOutcome Kind, Guid? DeviceId)
{
    public bool IsEnrolled => Kind == AttendanceEnrolOutcome.Enrolled;

    /// <summary>
    /// Any outcome not listed, including PossessionNotProven and KeyAlreadyEnrolled, falls to the
    /// generic failure message.
    /// </summary>
    public string MessageAr => Kind switch
    {
        AttendanceEnrolOutcome.Enrolled                => "تمّ تسجيل الجهاز.",
        AttendanceEnrolOutcome.TokenInvalidOrExpired   => "انتهت صلاحيّة الرمز. امسح رمزًا جديدًا.",
        AttendanceEnrolOutcome.WrongPin                => "الرقم السرّي غير صحيح.",
        AttendanceEnrolOutcome.Locked                  => "الحساب مقفل مؤقّتًا. راجع المسؤول.",
        _                                              => "تعذّر تسجيل الجهاز."
    };
}
