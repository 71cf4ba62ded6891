/*
 * Wraps an enrolled device for the enrollment screen and derives its display text: the label with
 * the platform appended when there is one, the active state, and the local last-use time.
 */
using System;
using System.Globalization;
using AlsaNor.Attendance.Devices;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// صفّ جهازٍ مُسجَّل فى شاشة التسجيل.</summary>
public sealed record EnrolledDeviceRow(EnrolledDevice Device)
{
    public Guid Id => Device.Id;

    public string LabelAr => Device.Platform.Length == 0
        ? Device.DeviceLabel
        : $"{Device.DeviceLabel} · {Device.Platform}";

    public string StateAr => Device.IsActive ? "مفعّل" : "مُلغى";

    /// <summary>
    /// A null last-use value shows a fixed placeholder. Otherwise the Unix milliseconds are
    /// converted to local time and formatted with the invariant culture.
    /// </summary>
    public string LastUsedAr => Device.LastUsedAtUtcMs is { } t
        ? DateTimeOffset.FromUnixTimeMilliseconds(t).ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
        : "لم يُستعمل بعد";
}
