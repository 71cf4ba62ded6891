using System;
using System.Globalization;
using AlsaNor.Core.Attendance;

namespace AlsaNor.Data.Hr;

/// <summary>One shift as a preset: its identity and the window it names.</summary>
/// <remarks>
/// <para>
/// <see cref="Id"/> identifies the shift; <see cref="Schedule"/> is the window punctuality is
/// weighed against. They travel together because naming a shift without its clock would let the
/// count and the recorded window quietly diverge.
/// </para>
/// </remarks>
public sealed record WorkShiftListing(
    Guid Id,
    string NameAr,
    int StartMinuteOfDay,
    int GraceMinutes,
    int? EndMinuteOfDay = null)
{
    /// <summary>The shift's own name first, then its clock window, then its grace when it has
    /// one.</summary>
    public string DisplayAr
    {
        get
        {
            // Minutes become hh:mm. For example, start 510 and end 1020 print "08:30 – 17:00".
            // Without an end, only "08:30" is shown.
            string clock = EndMinuteOfDay is { } end
                ? string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00} – {2:00}:{3:00}",
                    StartMinuteOfDay / 60, StartMinuteOfDay % 60, end / 60, end % 60)
                : string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}",
                    StartMinuteOfDay / 60, StartMinuteOfDay % 60);
            // Zero grace leaves out the grace part. For example, grace 10 appends "(سماح 10 د)"
            // after the clock.
            return GraceMinutes != 0
                ? string.Format(CultureInfo.InvariantCulture, "{0} · {1} (سماح {2} د)", NameAr, clock, GraceMinutes)
                : string.Format(CultureInfo.InvariantCulture, "{0} · {1}", NameAr, clock);
        }
    }

    /// <summary>A shift with an end is a window between start and end; one without an end is
    /// scheduled from its start alone.</summary>
    public ShiftSchedule Schedule => EndMinuteOfDay is { } end
        ? ShiftSchedule.Between(StartMinuteOfDay, end, GraceMinutes)
        : ShiftSchedule.At(StartMinuteOfDay, GraceMinutes);
}
