/*
 * Creates an employee file through EmployeeFileStore, then on the staff screen selects that
 * employee and makes a kiosk identity with code 4321. It waits for the screen to report the
 * employee as linked to an attendance device identity.
 */
using Bunit;
using AlsaNor.Data.Hr;

namespace AlsaNor.Tests.Ui.Screens;

/// <summary>The staff screen's attendance parts over attendance.db, through CareApp as the web host serves it.</summary>
public sealed class ScreensAttendanceTests
{
    [Fact]
    public async Task Staff_a_kiosk_identity_made_for_an_employee_is_linked_to_them()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        await rig.Get<EmployeeFileStore>().CreateAsync("EMP-0001", "علي حسن", "صيدلاني", "", "", 600_000_000, "Monthly", rig.Owner!.AppUserId);
        rig.SignIn();
        rig.Open("الموظفون");
        rig.Shell.WaitForElements(".screen-host tbody tr").Single(r => r.TextContent.Contains("علي حسن")).Click();
        rig.Shell.WaitForElement("input[aria-label='رمز الكشك']").Input("4321");
        rig.Click("أنشئ هوية كشك");
        rig.Shell.WaitForAssertion(() => Assert.Contains("مرتبط بهوية جهاز الحضور: علي حسن.", rig.Shell.Find(".screen-host").TextContent));
    }
}
