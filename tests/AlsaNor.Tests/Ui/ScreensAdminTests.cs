using Bunit;

namespace AlsaNor.Tests.Ui.Screens;

/// <summary>The owner's screens of the «المزيد» drawer, through CareApp as the web host serves it.</summary>
public sealed class ScreensAdminTests
{
    [Fact]
    public async Task Support_a_ticket_raised_then_closed_is_counted_as_closed()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        rig.SignIn();
        rig.Open("الدعم");
        rig.Shell.WaitForElement("#sup-subject").Input("الطابعة لا تطبع");
        rig.Shell.Find("#sup-body").Input("الوصل يخرج فارغًا");
        rig.Click("تسجيل التذكرة");
        rig.Shell.WaitForAssertion(() => Assert.Contains("1 تذكرة · مغلقة: 0", rig.Shell.Markup));

        rig.Shell.FindAll(".screen-host tbody tr").Single(r => r.TextContent.Contains("الطابعة لا تطبع")).Click();
        rig.Click("إغلاق التذكرة");
        rig.Shell.WaitForAssertion(() => Assert.Contains("1 تذكرة · مغلقة: 1", rig.Shell.Markup));
    }
}
