/*
 * Exercises kiosk check-in through AttendanceRig by submitting a kiosk token, an employee id, a
 * PIN and a direction, then checking the outcome and the recorded events. The tests cover a
 * successful punch, token reuse, token expiry by slot age, PIN lockout, a repeated direction and
 * the Recorded event. Each test builds its own rig, creates the schema and adds employees. It also
 * moves the rig's clock, kept in Unix milliseconds, to age tokens and punches.
 */
using AlsaNor.Attendance.CheckIn;
using AlsaNor.Attendance.Tokens;
using AlsaNor.Core.Attendance;

namespace AlsaNor.Tests.Attendance;

public sealed class AttendanceCheckInTests
{
    [Fact]
    public async Task Employee_checks_in_with_pin_and_a_fresh_kiosk_token()
    {
        await using var rig = new AttendanceRig();
        await rig.EnsureSchemaAsync();
        Guid sara = await rig.AddEmployeeAsync("سارة حسن");

        // The last argument is the caller's address; the other tests pass null.
        AttendanceCheckInResult result = await rig.CheckIn.SubmitAsync(rig.KioskToken(), sara, AttendanceRig.Pin, AttendanceDirection.In, "127.0.0.1");

        Assert.Equal(new AttendanceCheckInResult(AttendanceCheckInOutcome.Success, "سارة حسن", AttendanceDirection.In), result);
        AttendanceEventRecord recorded = Assert.Single(rig.Events.ListRecent(10));
        // The stored event is stamped with the rig clock's current time and the Kiosk source.
        Assert.Equal((sara, AttendanceDirection.In, rig.Clock.Now, "Kiosk"), (recorded.EmployeeId, recorded.Direction, recorded.OccurredAtUnixMs, recorded.Source));
    }

    [Fact]
    public async Task A_reused_token_is_refused()
    {
        await using var rig = new AttendanceRig();
        await rig.EnsureSchemaAsync();
        Guid sara = await rig.AddEmployeeAsync("سارة حسن");
        Guid omar = await rig.AddEmployeeAsync("عمر خالد");
        // One token is shared by both submissions. The second is refused even for a different
        // employee, and only the first punch is stored.
        string token = rig.KioskToken();
        await rig.CheckIn.SubmitAsync(token, sara, AttendanceRig.Pin, AttendanceDirection.In, null);

        AttendanceCheckInResult again = await rig.CheckIn.SubmitAsync(token, omar, AttendanceRig.Pin, AttendanceDirection.In, null);

        Assert.Equal(AttendanceCheckInOutcome.AlreadyUsedToken, again.Kind);
        Assert.Single(rig.Events.ListRecent(10));
    }

    /// <summary>
    /// At exactly MaxSlotAge slots old a token still works; one slot more and it is refused as
    /// invalid or expired.
    /// </summary>
    [Theory]
    [InlineData(AttendanceTokenVerifier.MaxSlotAge, AttendanceCheckInOutcome.Success)]
    [InlineData(AttendanceTokenVerifier.MaxSlotAge + 1, AttendanceCheckInOutcome.TokenInvalidOrExpired)]
    public async Task A_token_expires_after_its_slot_window(uint slotsLater, AttendanceCheckInOutcome expected)
    {
        await using var rig = new AttendanceRig();
        await rig.EnsureSchemaAsync();
        Guid sara = await rig.AddEmployeeAsync("سارة حسن");
        string token = rig.KioskToken();

        // Moves the clock forward by slotsLater × SlotSeconds seconds, in milliseconds; the 1000L
        // factor makes the arithmetic long.
        rig.Clock.Now += slotsLater * QrTokenV1.SlotSeconds * 1000L;

        Assert.Equal(expected, (await rig.CheckIn.SubmitAsync(token, sara, AttendanceRig.Pin, AttendanceDirection.In, null)).Kind);
    }

    [Fact]
    public async Task Wrong_pins_lock_the_employee_out_even_for_the_right_pin()
    {
        await using var rig = new AttendanceRig();
        await rig.EnsureSchemaAsync();
        Guid sara = await rig.AddEmployeeAsync("سارة حسن");
        string token = rig.KioskToken();

        var outcomes = new List<AttendanceCheckInOutcome>();
        // The same token serves all five wrong attempts and the right one. None comes back as
        // AlreadyUsedToken, so a wrong PIN does not use the token up.
        for (int i = 0; i < 5; i++)
            outcomes.Add((await rig.CheckIn.SubmitAsync(token, sara, "0000", AttendanceDirection.In, null)).Kind);
        AttendanceCheckInResult withRightPin = await rig.CheckIn.SubmitAsync(token, sara, AttendanceRig.Pin, AttendanceDirection.In, null);

        // Four wrong PINs are reported as such and the fifth already returns Locked. After that
        // even the correct PIN is Locked, and nothing is recorded.
        Assert.Equal(
            [AttendanceCheckInOutcome.WrongPin, AttendanceCheckInOutcome.WrongPin, AttendanceCheckInOutcome.WrongPin,
             AttendanceCheckInOutcome.WrongPin, AttendanceCheckInOutcome.Locked],
            outcomes);
        Assert.Equal(AttendanceCheckInOutcome.Locked, withRightPin.Kind);
        Assert.Empty(rig.Events.ListRecent(10));
    }

    [Fact]
    public async Task The_same_direction_again_shortly_after_is_a_duplicate_but_the_other_is_recorded()
    {
        await using var rig = new AttendanceRig();
        await rig.EnsureSchemaAsync();
        Guid sara = await rig.AddEmployeeAsync("سارة حسن");
        await rig.CheckIn.SubmitAsync(rig.KioskToken(), sara, AttendanceRig.Pin, AttendanceDirection.In, null);
        // One minute later; each submission uses its own fresh token, so token reuse plays no
        // part.
        rig.Clock.Now += 60_000;

        var repeat = await rig.CheckIn.SubmitAsync(rig.KioskToken(), sara, AttendanceRig.Pin, AttendanceDirection.In, null);
        var leave = await rig.CheckIn.SubmitAsync(rig.KioskToken(), sara, AttendanceRig.Pin, AttendanceDirection.Out, null);

        Assert.Equal(AttendanceCheckInOutcome.DuplicateDirection, repeat.Kind);
        Assert.Equal(AttendanceCheckInOutcome.Success, leave.Kind);
        // ListRecent returns the newest first: the Out punch, then the first In.
        Assert.Equal([AttendanceDirection.Out, AttendanceDirection.In], rig.Events.ListRecent(10).Select(e => e.Direction));
    }

    [Fact]
    public async Task A_recorded_punch_is_announced()
    {
        await using var rig = new AttendanceRig();
        await rig.EnsureSchemaAsync();
        Guid sara = await rig.AddEmployeeAsync("سارة حسن");
        var seen = new List<AttendanceRecordedEventArgs>();
        // Subscribed before any submission; only the successful In is announced, not the wrong-PIN
        // Out.
        rig.Events.Recorded += (_, e) => seen.Add(e);

        await rig.CheckIn.SubmitAsync(rig.KioskToken(), sara, AttendanceRig.Pin, AttendanceDirection.In, null);
        await rig.CheckIn.SubmitAsync(rig.KioskToken(), sara, "0000", AttendanceDirection.Out, null);

        AttendanceRecordedEventArgs e = Assert.Single(seen);
        Assert.Equal((sara, "سارة حسن", AttendanceDirection.In), (e.EmployeeId, e.EmployeeFullName, e.Direction));
    }
}
