/*
 * Checks that month queries over attendance events return only that month. BusinessCalendar
 * supplies the local bounds for March 2026. Two employees punch on the rig's start day, and one
 * punch lands exactly on the next month's first instant. The test then compares the all-employee
 * list with one employee's list.
 */
using Microsoft.Extensions.DependencyInjection;
using AlsaNor.Attendance.CheckIn;
using AlsaNor.Core.Time;

namespace AlsaNor.Tests.Attendance;

public sealed class AttendanceRecordsTests
{
    [Fact]
    public async Task The_month_lists_its_own_events()
    {
        await using var rig = new AttendanceRig();
        await rig.EnsureSchemaAsync();
        Guid sara = await rig.AddEmployeeAsync("سارة حسن");
        Guid omar = await rig.AddEmployeeAsync("عمر خالد");
        var calendar = rig.Services.GetRequiredService<BusinessCalendar>();
        (long marchFrom, long marchTo) = calendar.LocalCalendarMonthRange(2026, 3);

        await rig.CheckIn.SubmitAsync(rig.KioskToken(), sara, AttendanceRig.Pin, AttendanceDirection.In, null);
        await rig.CheckIn.SubmitAsync(rig.KioskToken(), omar, AttendanceRig.Pin, AttendanceDirection.In, null);
        // 8 × 3 600 000 ms is eight hours, so Sara's Out is stamped at 17:00 UTC on the same day.
        rig.Clock.Now += 8 * 3_600_000L;
        await rig.CheckIn.SubmitAsync(rig.KioskToken(), sara, AttendanceRig.Pin, AttendanceDirection.Out, null);
        rig.Clock.Now = marchTo; // first instant of April, local time
        await rig.CheckIn.SubmitAsync(rig.KioskToken(), sara, AttendanceRig.Pin, AttendanceDirection.In, null);

        IReadOnlyList<AttendanceEventRecord> march = await rig.Events.ListAllBetweenAsync(marchFrom, marchTo);
        IReadOnlyList<AttendanceEventRecord> saraMarch = await rig.Events.ListForEmployeeBetweenAsync(sara, marchFrom, marchTo);

        // The order follows the order of the punches: Sara and Omar at Start, then Sara's Out
        // eight hours later.
        Assert.Equal([(sara, AttendanceDirection.In), (omar, AttendanceDirection.In), (sara, AttendanceDirection.Out)],
            march.Select(e => (e.EmployeeId, e.Direction)));
        Assert.Equal([AttendanceDirection.In, AttendanceDirection.Out], saraMarch.Select(e => e.Direction));
        // No rota source is registered in this rig, so every event carries the same Arabic
        // punctuality label.
        Assert.All(march, e => Assert.Equal("بلا دوام مسجَّل", e.PunctualityAr));
    }
}
