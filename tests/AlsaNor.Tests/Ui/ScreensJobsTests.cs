/*
 * Drives the browser shell through ShellRig: each test starts a fresh rig with a provisioned
 * owner, signs in, opens a screen from the rail, and presses buttons by their visible text.
 * Because each render arrives after the click, every check waits for the markup to settle rather
 * than reading it at once. Added suppliers are read back on the receiving tab and on the sync
 * screen's queue, and settings are checked before and after a save.
 */
using Bunit;

namespace AlsaNor.Tests.Ui.Screens;

/// <summary>Screen jobs a new user does in the browser, through CareApp as the web host serves it, grouped by area.</summary>
public sealed class ScreensJobsTests
{
    [Fact]
    public async Task Inventory_a_supplier_added_on_its_tab_can_be_chosen_on_the_receiving_tab()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        rig.SignIn();
        rig.Open("المخزون");
        // The receiving tab's supplier list must have rendered before the test switches tabs; this
        // also gives the later check a known element to look in.
        rig.Shell.WaitForElement("#rcv-supplier");

        rig.Click("المورّدون");
        rig.Shell.WaitForElement("#sc-name").Input("مذخر الرافدين");
        rig.Click("إضافة المورّد");
        // Adding a supplier asks for the owner's PIN, so the test approves it before it waits for
        // the confirmation text.
        rig.Approve();
        rig.Shell.WaitForAssertion(() => Assert.Contains("أُضيف المورّد", rig.Shell.Markup));

        rig.Click("الاستلام");
        // Option text is trimmed and compared whole, so the supplier must appear as its own option
        // and not only as part of another one.
        rig.Shell.WaitForAssertion(() =>
            Assert.Contains(rig.Shell.FindAll("#rcv-supplier option"), o => o.TextContent.Trim() == "مذخر الرافدين"));
    }

    [Fact]
    public async Task Settings_saves_the_thresholds_and_shows_no_empty_warning_line()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        rig.SignIn();
        rig.Open("الإعدادات");
        rig.Shell.WaitForElement("#set-expiry");
        // The check runs before anything is typed, so a warning line that holds only the sign
        // would fail on the first render.
        Assert.DoesNotContain(rig.Shell.FindAll(".warn-line"), w => w.TextContent.Trim() == "⚠");

        rig.Shell.Find("#set-expiry").Input("60");
        rig.Click("حفظ العتبات");
        rig.Shell.WaitForAssertion(() => Assert.Contains("حُفظت العتبات", rig.Shell.Markup));
    }

    [Fact]
    public async Task Sync_lists_two_queued_operations_that_read_alike()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        rig.SignIn();
        rig.Open("المخزون");
        rig.Click("المورّدون");
        // The two names share their first word, which gives two queued operations that read alike.
        foreach (var name in new[] { "مذخر الرافدين", "مذخر دجلة" })
        {
            rig.Shell.WaitForElement("#sc-name").Input(name);
            rig.Click("إضافة المورّد");
            rig.Approve();
            // The test waits for each name to show before it adds the next one, so two additions
            // never overlap.
            rig.Shell.WaitForAssertion(() => Assert.Contains(name, rig.Shell.Find(".screen-host").TextContent));
        }

        rig.Open("المزامنة");
        rig.Shell.WaitForAssertion(() => Assert.True(rig.Shell.FindAll(".syr-list tbody tr").Count >= 2));
        // A refresh diffs the list against the one shown: alike rows must not break the page.
        rig.Click("تحديث");
        // Only rows that mention Supplier are counted, so other queued operations do not change
        // the expected two.
        rig.Shell.WaitForAssertion(() => Assert.Equal(2, rig.Shell.FindAll(".syr-list tbody tr").Count(r => r.TextContent.Contains("Supplier"))));
    }
}
