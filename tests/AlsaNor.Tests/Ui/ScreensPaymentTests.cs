using Bunit;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.RenderTree;
using Microsoft.AspNetCore.Components.Web;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using AlsaNor.Ui.Dialogs;
using AlsaNor.Ui.Screens;

namespace AlsaNor.Tests.Ui.Screens;

/// <summary>The sale screen's scan box and payment dialog, through CareApp as the web host serves it.</summary>
public sealed class ScreensPaymentTests
{
    /// <summary>
    /// On the web a keystroke reaches the server while the browser already holds the next one; a field whose
    /// render does not take the browser's text first sends back the older text, and a scanned code or the
    /// cash typed comes out short.
    /// </summary>
    [Fact]
    public async Task Sale_the_scan_box_and_the_cash_field_keep_the_text_the_browser_sent_so_a_late_render_does_not_cut_it()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        await rig.StockItemAsync("باراسيتامول", "6291041500213", 250_000, 10);
        rig.SignIn();
        rig.Open("البيع");
        rig.Shell.WaitForElement("#scanbox").Input("6291041500213");
        var sale = new RenderTreeBuilder();
        typeof(ComponentBase).GetMethod("BuildRenderTree", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(rig.Shell.FindComponent<PosSaleView>().Instance, [sale]);
        Assert.Equal("value", OnInputAfter(sale, "scanbox").AttributeEventUpdatesAttributeName);

        rig.Shell.Find("#scanbox").KeyDown(new KeyboardEventArgs { Key = "Enter" });
        rig.Shell.WaitForElement(".sale-lines tbody tr");
        rig.Click("إتمام البيع (F10)");
        rig.Shell.WaitForElement(".dialog .pay-money").Input("250");
        var body = new RenderTreeBuilder();
        rig.Shell.FindComponent<DialogFrame>().Instance.ChildContent!(body);
        Assert.Equal("value", OnInputAfter(body, null).AttributeEventUpdatesAttributeName);
    }

    /// <summary>The single oninput attribute of the tree, or the first one after the element with the id.</summary>
    private static RenderTreeFrame OnInputAfter(RenderTreeBuilder builder, string? id)
    {
        var frames = builder.GetFrames();
        var all = frames.Array.Take(frames.Count).ToList();
        int from = id is null ? 0 : all.FindIndex(f => f.FrameType == RenderTreeFrameType.Attribute && f.AttributeName == "id" && Equals(f.AttributeValue, id));
        var inputs = all.Skip(from).Where(f => f.FrameType == RenderTreeFrameType.Attribute && f.AttributeName == "oninput");
        return id is null ? inputs.Single() : inputs.First();
    }
}
