using Bunit;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.RenderTree;
using Microsoft.AspNetCore.Components.Web;
using AlsaNor.Ui.Dialogs;

namespace AlsaNor.Tests.Ui.Screens;

/// <summary>The payment dialog of the sale screen, through CareApp as the web host serves it.</summary>
public sealed class ScreensPaymentTests
{
    /// <summary>
    /// On the web a keystroke reaches the server while the browser already holds the next one; a field whose
    /// render does not take the browser's text first sends back the older text and the cash typed comes out short.
    /// </summary>
    [Fact]
    public async Task Payment_the_cash_field_keeps_the_text_the_browser_sent_so_a_late_render_does_not_cut_it()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        await rig.StockItemAsync("باراسيتامول", "6291041500213", 250_000, 10);
        rig.SignIn();
        rig.Open("البيع");
        rig.Shell.WaitForElement("#scanbox").Input("6291041500213");
        rig.Shell.Find("#scanbox").KeyDown(new KeyboardEventArgs { Key = "Enter" });
        rig.Shell.WaitForElement(".sale-lines tbody tr");
        rig.Click("إتمام البيع (F10)");
        rig.Shell.WaitForElement(".dialog .pay-money").Input("250");

        var body = new RenderTreeBuilder();
        rig.Shell.FindComponent<DialogFrame>().Instance.ChildContent!(body);
        var oninput = body.GetFrames().Array.Single(f => f.FrameType == RenderTreeFrameType.Attribute && f.AttributeName == "oninput");
        Assert.Equal("value", oninput.AttributeEventUpdatesAttributeName);
    }
}
