/*
 * Checks the shell's own jobs: first-run welcome and PIN sign-in, opening every rail destination,
 * keys and scanner bursts sent through the KeyBridge, and a grid's export and print. Each test
 * starts its own rig; all but the first start with a provisioned owner whose PIN is 1234.
 */
using Bunit;
using AlsaNor.Desktop.Composition;
using AlsaNor.Ui.Shell;

namespace AlsaNor.Tests.Ui;

/// <summary>The browser shell's jobs, through CareApp as the web host serves it.</summary>
public sealed class ShellJobsTests
{
    [Fact]
    public async Task An_empty_data_root_opens_on_the_welcome_flow_and_its_owner_signs_in_with_the_pin_pad()
    {
        // With no owner provisioned, the shell has to open on the welcome flow.
        await using var rig = await ShellRig.StartAsync(withOwner: false);
        rig.Shell.WaitForAssertion(() => Assert.Contains("إنشاء حساب المالك", rig.Shell.Markup));

        var fields = rig.Shell.FindAll(".welcome-card input");
        string[] typed = ["صيدلية الشفاء", "07700000000", "بغداد", "1234", "1234"];
        // The five values fill the welcome inputs in order, and the last two repeat the PIN. The
        // inputs are looked up again on each pass so that each value goes into the field as it
        // stands after the last render.
        for (var i = 0; i < typed.Length; i++) rig.Shell.FindAll(".welcome-card input")[i].Input(typed[i]);
        rig.Click("إنشاء حساب المالك");
        rig.Click("التالي");
        rig.Click("إنهاء");

        // SignIn enters 1234, the PIN just chosen, so this also shows the new owner can sign in.
        rig.SignIn();
        Assert.Contains("صيدلية الشفاء", rig.Shell.Find(".pharmacy-name").TextContent);
    }

    [Fact]
    public async Task The_rail_opens_each_screen_without_an_error()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        rig.SignIn();
        // Attendance is the desktop's kiosk window; the web rail leaves it out.
        foreach (var entry in ShellNavigator.Destinations.Where(d => d.Key != "Attendance"))
        {
            rig.Open(entry.LabelAr);
            // Opening Reports asks for the owner's approval before the screen shows.
            if (entry.Key == "Reports") rig.Approve();
            // Success is read from the navigator's current key, not from the markup.
            rig.Shell.WaitForAssertion(() => Assert.Equal(entry.Key, rig.CurrentScreenKey));
            // A screen must not fall back to the not-built placeholder.
            Assert.Empty(rig.Shell.FindAll(".not-built"));
        }
    }

    [Fact]
    public async Task Keys_and_a_scanner_burst_from_the_page_reach_the_shell()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        rig.SignIn();
        var bridge = rig.Shell.FindComponent<KeyBridge>().Instance;

        // OnKey returns true when the shell takes the key; Ctrl+L locks the till.
        Assert.True(await bridge.OnKey("Ctrl+L"));
        rig.Shell.WaitForElement(".lock-veil");
        rig.Unlock();
        rig.Shell.WaitForAssertion(() => Assert.Empty(rig.Shell.FindAll(".lock-veil")));

        rig.Open("البيع");
        // The burst arrives through the bridge the way the page sends it, and the sale screen then
        // shows the code.
        await bridge.OnScan("6291041500213");
        rig.Shell.WaitForAssertion(() => Assert.Contains("6291041500213", rig.Shell.Find(".screen-host").TextContent));
    }

    [Fact]
    public async Task A_grid_exports_as_a_download_and_prints_on_the_print_sheet()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        rig.SignIn();
        rig.Open("الورديّة");
        // The treasury screen is opened only after the shift shows as open.
        rig.Click("فتح الورديّة");
        rig.Shell.WaitForAssertion(() => Assert.Contains("مفتوحة", rig.Shell.Find(".topbar").TextContent));
        rig.Open("الخزينة");

        rig.Click("تصدير Excel");
        // Loose JS interop records calls without running them. Exactly one trio.download call must
        // happen, and its first argument, the file name, must end in .xlsx.
        rig.Shell.WaitForAssertion(() => Assert.EndsWith(".xlsx",
            (string)rig.Context.JSInterop.Invocations["trio.download"].Single().Arguments[0]!));

        rig.Click("طباعة");
        // Printing puts the grid's title on the print sheet.
        rig.Shell.WaitForAssertion(() => Assert.Contains("دفتر النقد", rig.Shell.Find(".print-sheet").TextContent));
    }
}
