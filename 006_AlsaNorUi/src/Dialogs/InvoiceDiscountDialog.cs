/*
 * Collects a discount in whole dinars for the whole invoice, shows a live warning when it passes
 * the ceiling, and closes the dialog with the parsed amount. OnInitialized seeds the text box from
 * the existing discount. Each keystroke updates _text, and because the oninput callback targets
 * this component, the re-render recomputes CeilingWarningAr for the banner. ApplyAsync, reached by
 * Enter or the primary button, validates the text. It then either closes the dialog or stores a
 * message through Say, which leaves the dialog open.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using AlsaNor.Core;
using AlsaNor.Core.Pricing;
using AlsaNor.Desktop.Controls;
using AlsaNor.Printing.Receipts;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Dialogs;

/// <summary>
/// خصمُ الفاتورة — مبلغٌ واحد على الفاتورة كلِّها، بالدنانير الصحيحة. ما يزيد على
/// الحدّ يمرّ مع إنذارٍ مفصَّل؛ والصفرُ يلغي الخصم.
/// </summary>
public class InvoiceDiscountDialog : ComponentBase
{
    [Parameter] public DialogReference Dialog { get; set; } = null!;

    /// <summary>الخصمُ القائمُ في الفاتورة، بالفلس — يُملأ به الحقلُ عند الفتح.</summary>
    [Parameter] public long CurrentDiscountMinor { get; set; }

    /// <summary>مجموع الفاتورة — الأساس الذي تُقاس عليه النسبةُ.</summary>
    [Parameter] public long InvoiceAmountMinor { get; set; }

    /// <summary>حدُّ الخصم بالمئة؛ صفر حين لا يُفرَض.</summary>
    [Parameter] public int CeilingPercent { get; set; }

    /// <summary>
    /// Holds the box's raw text exactly as typed. Trimming and parsing happen only when
    /// CeilingWarningAr or ApplyAsync read it.
    /// </summary>
    private string _text = string.Empty;
    private string? _error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DialogFrame>(0);
        builder.AddComponentParameter(1, "Dialog", Dialog);
        builder.AddComponentParameter(2, "Title", "خصم الفاتورة");
        builder.AddComponentParameter(3, "Size", "narrow");
        builder.AddComponentParameter(4, "OnEnter", (Func<Task<bool>>)ApplyAsync);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderBody);
        builder.AddAttribute(24, "Footer", (RenderFragment)RenderFooter);
        builder.CloseComponent();
    }

    private void RenderBody(RenderTreeBuilder body)
    {
        body.AddMarkupContent(6, "<div class=\"sa-lead\">خصم على كامل الفاتورة، بالدنانير الصحيحة.</div>\n");
        body.AddMarkupContent(7, "<div class=\"sa-field-head\">المبلغ</div>\n");
        body.OpenElement(8, "input");
        body.AddAttribute(9, "class", "ltr sa-figure-box");
        body.AddAttribute(10, "inputmode", "numeric");
        body.AddAttribute(11, "autocomplete", "off");
        body.AddAttribute(12, "autofocus");
        body.AddAttribute(13, "value", _text);
        body.AddAttribute(14, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _text = e.Value?.ToString() ?? string.Empty; }));
        body.CloseElement();
        body.AddMarkupContent(15, "\n");
        body.AddMarkupContent(16, "<div class=\"muted small\">اكتب صفرًا لإلغاء الخصم.</div>\n");
        body.OpenComponent<CareBanner>(17);
        body.AddComponentParameter(18, "Tone", BannerTone.Warning);
        body.AddComponentParameter(19, "Text", CeilingWarningAr);
        body.AddComponentParameter(20, "Class", "bold");
        body.CloseComponent();

        if (_error != null)
        {
            body.OpenElement(21, "div");
            body.AddAttribute(22, "class", "danger-text");
            body.AddContent(23, _error);
            body.CloseElement();
        }
    }

    private void RenderFooter(RenderTreeBuilder footer)
    {
        footer.OpenComponent<Btn>(25);
        footer.AddComponentParameter(26, "Kind", "primary");
        footer.AddComponentParameter(27, "Text", "تطبيق");
        footer.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create(this, (Func<Task>)ApplyAsync));
        footer.CloseComponent();
        footer.AddMarkupContent(29, "\n");
        footer.OpenComponent<Btn>(30);
        footer.AddComponentParameter(31, "Text", "إلغاء");
        footer.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create(this, () => { Dialog.Cancel(); }));
        footer.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // Integer division drops any remainder, so 2500 becomes "2". A discount of zero or less
        // leaves the box empty. This runs only once, so later changes to the parameter do not
        // refresh the text.
        if (CurrentDiscountMinor > 0) _text = (CurrentDiscountMinor / 1000L).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>الإنذار الذي يظهر وهي تكتب، لا نداء النهاية وحده.</summary>
    private string? CeilingWarningAr
    {
        get
        {
            // A negative invoice amount is treated as zero before it reaches the policy.
            long amount = System.Math.Max(0L, InvoiceAmountMinor);
            // The warning is null unless the text parses, is not negative and exceeds the ceiling.
            // Half-typed or invalid text therefore hides the banner instead of showing a stale
            // warning.
            return MoneyEntry.TryParseWholeDinars(_text.Trim(), out long discount) && discount >= 0
                && InvoiceDiscountPolicy.ExceedsCeiling(amount, discount, CeilingPercent)
                ? InvoiceDiscountPolicy.WarningAr(amount, discount, CeilingPercent)
                : null;
        }
    }

    private Task<bool> ApplyAsync()
    {
        string text = _text.Trim();
        // Empty input is refused, but "0" parses and reaches Dialog.Close as zero.
        if (text.Length == 0) return Say("أدخل مبلغ الخصم، أو صفرًا لإلغائه.");
        if (!MoneyEntry.TryParseWholeDinars(text, out long discount))
            return Say("المبلغ يُكتب بالدنانير الصحيحة فقط، بلا فلوس.");
        // The pricing engine refuses a discount above what the lines leave, and that refusal would
        // disable the basket; the dialog says so instead, as the line discount's does.
        if (discount > InvoiceAmountMinor)
            return Say("الخصم أكبر من إجمالي الفاتورة. أكبر خصم ممكن هو " + MoneyText.FormatWholeDinars(Money.FromMilli(InvoiceAmountMinor)) + ".");

        // The ceiling is not checked here. The only hard bound this method applies is the invoice
        // amount tested above.
        Dialog.Close(discount);
        return Task.FromResult(true);
    }

    /// <summary>
    /// Returns true like the success path, so the dialog's response to Enter is the same whether or
    /// not the input was accepted. Only _error, rendered below the banner, tells the two apart.
    /// </summary>
    private Task<bool> Say(string messageAr)
    {
        _error = messageAr;
        StateHasChanged();
        return Task.FromResult(true);
    }
}
