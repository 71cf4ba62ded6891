/*
 * Renders the drawer-reconciliation form from Vm. It has an opening-float field with an open
 * button, then a counted-cash field that locks once the count is recorded, with a recount button
 * shown while it is locked. Below come a variance-reason box and close, hand-over and report
 * buttons, then an optional summary and an error banner. Every input writes its raw text into Vm
 * on each keystroke through the shared Text helper. Nothing is parsed or checked here; that is
 * left to the bound commands.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Screens;

public partial class ShiftView
{
    /// <summary>
    /// Each label's for attribute matches an input id, so by HTML rules clicking the label focuses
    /// its field. Renaming an id requires renaming the matching for value too.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "shift-view");
                __builder.AddMarkupContent(2, "<h1 class=\"h-screen shift-title\">الورديّة والصندوق</h1>\r\n\r\n    ");
                __builder.AddMarkupContent(3, "<label class=\"shift-label\" for=\"shift-float\">الرصيد الافتتاحي (دينار)</label>\r\n    ");
                __builder.OpenElement(4, "input");
                __builder.AddAttribute(5, "id", "shift-float");
                __builder.AddAttribute(6, "class", "ltr");
                // inputmode only requests a numeric on-screen keyboard. The field still holds free
                // text, and that text is stored as typed in Vm.OpeningFloatText.
                __builder.AddAttribute(7, "inputmode", "numeric");
                __builder.AddAttribute(8, "autocomplete", "off");
                __builder.AddAttribute(9, "value", Vm.OpeningFloatText);
                // The value is set one way from Vm and comes back only through this handler, which
                // runs on every keystroke.
                __builder.AddAttribute(10, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (global::Microsoft.AspNetCore.Components.ChangeEventArgs e) => { Vm.OpeningFloatText = Text(e); }));
                __builder.CloseElement();
                __builder.AddMarkupContent(11, "\r\n    ");
                __builder.OpenElement(12, "div");
                __builder.AddAttribute(13, "class", "shift-open-row");
                __builder.OpenComponent<AlsaNor.Ui.Components.Btn>(14);
                __builder.AddComponentParameter(15, "Class", "shift-btn");
                __builder.AddComponentParameter(16, "Text", "فتح الورديّة");
                // Opening the shift is left wholly to the command, which reads whatever text
                // Vm.OpeningFloatText then holds.
                __builder.AddComponentParameter(17, "Command", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Windows.Input.ICommand>((Vm.OpenShiftCommand)));
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.AddMarkupContent(18, "\r\n\r\n    ");
                __builder.AddMarkupContent(19, "<label class=\"shift-label\" for=\"shift-counted\">المبلغ المعدود في الدرج (دينار)</label>\r\n    ");
                __builder.OpenElement(20, "input");
                __builder.AddAttribute(21, "id", "shift-counted");
                __builder.AddAttribute(22, "class", "ltr");
                __builder.AddAttribute(23, "inputmode", "numeric");
                __builder.AddAttribute(24, "autocomplete", "off");
                // Given a bool, the renderer adds disabled only when Vm.IsCountLocked is true, so
                // the counted-cash field stays editable until the count is recorded.
                __builder.AddAttribute(25, "disabled", Vm.IsCountLocked);
                __builder.AddAttribute(26, "value", Vm.CountedCashText);
                __builder.AddAttribute(27, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (global::Microsoft.AspNetCore.Components.ChangeEventArgs e) => { Vm.CountedCashText = Text(e); }));
                __builder.CloseElement();
// The lock warning and the recount button appear only while the count is locked. They are the one
// way offered here to change a recorded count.
if (Vm.IsCountLocked)
{
                __builder.AddMarkupContent(28, "<div class=\"warn-text shift-locked\">العدّ مسجّلٌ وهو ما سيُغلَق عليه الدرج. لتصحيحه اطلب إعادة العدّ — تحتاج موافقة المالك.</div>\r\n        ");
                __builder.OpenElement(29, "div");
                __builder.AddAttribute(30, "class", "mt-8");
                __builder.OpenComponent<AlsaNor.Ui.Components.Btn>(31);
                __builder.AddComponentParameter(32, "Class", "shift-btn");
                __builder.AddComponentParameter(33, "Text", "إعادة العدّ");
                __builder.AddComponentParameter(34, "Command", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Windows.Input.ICommand>((Vm.RecountCommand)));
                __builder.CloseComponent();
                __builder.CloseElement();
}
                __builder.AddMarkupContent(35, "<label class=\"shift-label shift-label-gap\" for=\"shift-reason\">سبب الفرق</label>\r\n    ");
                // The textarea takes its value the same way as the inputs, through the value
                // attribute and an oninput write into Vm.VarianceReason.
                __builder.OpenElement(36, "textarea");
                __builder.AddAttribute(37, "id", "shift-reason");
                __builder.AddAttribute(38, "class", "shift-reason");
                __builder.AddAttribute(39, "rows", "2");
                __builder.AddAttribute(40, "value", Vm.VarianceReason);
                __builder.AddAttribute(41, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (global::Microsoft.AspNetCore.Components.ChangeEventArgs e) => { Vm.VarianceReason = Text(e); }));
                __builder.CloseElement();
                __builder.AddMarkupContent(42, "\r\n\r\n    ");
                __builder.OpenElement(43, "div");
                __builder.AddAttribute(44, "class", "row wrap mt-16");
                __builder.OpenComponent<AlsaNor.Ui.Components.Btn>(45);
                __builder.AddComponentParameter(46, "Class", "shift-btn");
                __builder.AddComponentParameter(47, "Text", "إغلاق الورديّة");
                // Closing, hand-over and report printing are three separate commands that sit side
                // by side. Any required order among them is enforced by the commands, not by this
                // markup.
                __builder.AddComponentParameter(48, "Command", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Windows.Input.ICommand>((Vm.CloseShiftCommand)));
                __builder.CloseComponent();
                __builder.AddMarkupContent(49, "\r\n        ");
                __builder.OpenComponent<AlsaNor.Ui.Components.Btn>(50);
                __builder.AddComponentParameter(51, "Class", "shift-btn");
                __builder.AddComponentParameter(52, "Text", "تسليم الدرج لكاشير آخر");
                // The hint text below this row describes the hand-over button. In a single step it
                // closes the current shift on the counted amount and opens a new one for the
                // receiving cashier with that same amount.
                __builder.AddComponentParameter(53, "Command", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Windows.Input.ICommand>((Vm.HandOverDrawerCommand)));
                __builder.CloseComponent();
                __builder.AddMarkupContent(54, "\r\n        ");
                __builder.OpenComponent<AlsaNor.Ui.Components.Btn>(55);
                __builder.AddComponentParameter(56, "Class", "shift-btn");
                __builder.AddComponentParameter(57, "Text", "طباعة تقرير الورديّة");
                __builder.AddComponentParameter(58, "Command", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Windows.Input.ICommand>((Vm.PrintShiftReportCommand)));
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.AddMarkupContent(59, "\r\n    ");
                __builder.AddMarkupContent(60, "<div class=\"muted shift-hint\">يُغلِق ورديّتك على المبلغ المعدود، ويفتح ورديّةً جديدةً للكاشير المستلِم بالمبلغ نفسِه، في خطوةٍ واحدة. يُدخِل المستلِم رمزَه إقرارًا بالاستلام.</div>");
// This check uses IsNullOrEmpty, so a whitespace-only summary still renders the div. The shelf
// screen uses IsNullOrWhiteSpace for its status instead.
if (!string.IsNullOrEmpty(Vm.SummaryAr))
{
                __builder.OpenElement(61, "div");
                __builder.AddAttribute(62, "class", "shift-summary");
                __builder.AddContent(63, Vm.SummaryAr);
                __builder.CloseElement();
}
                // No Tone is passed here, unlike the shelf screen, which sets Error explicitly.
                __builder.OpenComponent<AlsaNor.Ui.Components.CareBanner>(64);
                __builder.AddComponentParameter(65, "Class", "mt-8");
                __builder.AddComponentParameter(66, "Text", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>((Vm.ErrorMessageAr)));
                __builder.CloseComponent();

        __builder.CloseElement();
    }

    /// <summary>
    /// Shared by all three text handlers. A null event value gives an empty string, and any other
    /// value gives its ToString(), so a typed "150" is stored as the text "150".
    /// </summary>
    private static string Text(ChangeEventArgs e) => e.Value?.ToString() ?? string.Empty;
}
