/*
 * A Blazor dialog for entering a whole-dinar discount on a single basket line. It starts with any
 * existing discount filled in. Preview re-parses the text on every render to show the total after
 * the discount and a ceiling warning. ApplyAsync validates the entry and closes the dialog with
 * the discount in the same units as LineAmountMinor, or sets an error message and keeps the dialog
 * open.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using AlsaNor.Core;
using AlsaNor.Core.Pricing;
using AlsaNor.Desktop.Controls;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Printing.Receipts;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Dialogs;

/// <summary>خصمُ سطرٍ واحدٍ، بالدنانير الصحيحة وحسب</summary>
public class LineDiscountDialog : ComponentBase
{
    [Parameter] public DialogReference? Dialog { get; set; }
    /// <summary>
    /// Supplies the name, quantity, base unit and current discount. It is dereferenced during
    /// initialization, so it must be set before the dialog renders.
    /// </summary>
    [Parameter, EditorRequired] public PosBasketLine? Line { get; set; }
    /// <summary>
    /// The line total, passed to Money.FromMilli for display and compared directly with the parsed
    /// discount.
    /// </summary>
    [Parameter] public long LineAmountMinor { get; set; }
    /// <summary>
    /// Used only by LineDiscountPolicy to decide on the warning. Going over it shows a banner but
    /// does not block Apply.
    /// </summary>
    [Parameter] public int CeilingPercent { get; set; }

    /// <summary>
    /// Raw input text, updated on each keystroke and parsed again by Preview during every render.
    /// </summary>
    private string _text = string.Empty;
    private string? _error;

    private string QuantityAr => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"الكمية: {Line!.QtyBase} {ArabicUnitLabels.Base(Line.BaseUnitCode)}");

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DialogFrame>(0);
        builder.AddComponentParameter(1, "Dialog", Dialog);
        builder.AddComponentParameter(2, "Title", "خصم السطر");
        builder.AddComponentParameter(3, "Size", "narrow");
        builder.AddComponentParameter(4, "OnEnter", new Func<Task<bool>>(ApplyAsync));
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)BuildBody);
        builder.AddComponentParameter(6, "Footer", (RenderFragment)BuildFooter);
        builder.CloseComponent();
    }

    private void BuildBody(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<div class=\"sa-lead\">خصم على هذا السطر وحده، بالدنانير الصحيحة.</div> ");
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "sa-well");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "bold");
        builder.AddContent(5, Line!.NameAr);
        builder.CloseElement();
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "muted");
        builder.AddContent(8, QuantityAr);
        builder.CloseElement();
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "muted");
        builder.AddMarkupContent(11, "مبلغ السطر: ");
        builder.AddContent(12, MoneyText.FormatWholeDinars(Money.FromMilli(LineAmountMinor)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(13, " <div class=\"sa-field-head\">مبلغ الخصم</div> ");
        builder.OpenElement(14, "input");
        builder.AddAttribute(15, "class", "ltr sa-figure-box");
        builder.AddAttribute(16, "inputmode", "numeric");
        builder.AddAttribute(17, "autocomplete", "off");
        builder.AddAttribute(18, "autofocus");
        builder.AddAttribute(19, "value", _text);
        // Each input event re-renders, so the preview follows the text keystroke by keystroke.
        builder.AddAttribute(20, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _text = e.Value?.ToString() ?? string.Empty; }));
        builder.CloseElement();
        builder.AddMarkupContent(21, " <div class=\"muted small\">اكتب صفرًا لإلغاء الخصم.</div>");

        // Preview is null when the text does not parse or is negative, which hides the total and
        // the banner together.
        if (Preview() is { } preview)
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "bold");
            builder.AddContent(24, preview.AfterAr);
            builder.CloseElement();
            builder.OpenComponent<CareBanner>(25);
            builder.AddComponentParameter(26, "Tone", BannerTone.Warning);
            builder.AddComponentParameter(27, "Text", preview.WarnAr);
            builder.AddComponentParameter(28, "Class", "bold");
            builder.CloseComponent();
        }

        if (_error != null)
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "danger-text");
            builder.AddContent(31, _error);
            builder.CloseElement();
        }
    }

    private void BuildFooter(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Btn>(0);
        builder.AddComponentParameter(1, "Kind", "primary");
        builder.AddComponentParameter(2, "Text", "تطبيق");
        builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create(this, new Func<Task>(ApplyAsync)));
        builder.CloseComponent();
        builder.AddMarkupContent(4, " ");
        builder.OpenComponent<Btn>(5);
        builder.AddComponentParameter(6, "Text", "إلغاء");
        builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create(this, () => { Dialog!.Cancel(); }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // Only a positive discount is filled in. Integer division to whole dinars drops any
        // remainder, so 5_500 shows as "5".
        if (Line!.LineDiscountMinor > 0)
        {
            _text = (Line.LineDiscountMinor / 1_000L).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    private (string AfterAr, string? WarnAr)? Preview()
    {
        if (!MoneyEntry.TryParseWholeDinars(_text.Trim(), out var discount) || discount < 0)
        {
            return null;
        }

        // The checked subtraction throws on overflow rather than wrapping. Math.Max clamps to
        // zero, so a line of 12_000 with a 15_000 discount shows a total of zero.
        var after = "الإجمالي بعد الخصم: " + MoneyText.FormatWholeDinars(Money.FromMilli(Math.Max(0, checked(LineAmountMinor - discount))));
        // The warning text is built only when the policy reports the ceiling as exceeded.
        // Otherwise WarnAr is null.
        var warn = LineDiscountPolicy.ExceedsCeiling(LineAmountMinor, discount, CeilingPercent)
            ? LineDiscountPolicy.WarningAr(LineAmountMinor, discount, CeilingPercent)
            : null;

        return (after, warn);
    }

    /// <summary>
    /// Checks run in order: empty text, then parse or sign, then the upper bound. Zero passes and
    /// clears the discount. Every path returns true.
    /// </summary>
    private Task<bool> ApplyAsync()
    {
        var text = _text.Trim();
        if (text.Length == 0)
        {
            return Say("أدخل مبلغ الخصم، أو صفرًا لإلغائه.");
        }

        if (!MoneyEntry.TryParseWholeDinars(text, out var discount) || discount < 0)
        {
            return Say("المبلغ يُكتب بالدنانير الصحيحة فقط، بلا فلوس ولا إشارة سالبة.");
        }

        // A discount equal to the whole line amount is accepted. Only a larger one is rejected,
        // and the message states the maximum.
        if (discount > LineAmountMinor)
        {
            return Say("الخصم أكبر من مبلغ السطر نفسه. أكبر خصم ممكن هو " + MoneyText.FormatWholeDinars(Money.FromMilli(LineAmountMinor)) + ".");
        }

        // The discount is returned as parsed, in the same units as LineAmountMinor.
        Dialog!.Close(discount);
        return Task.FromResult(true);
    }

    /// <summary>
    /// Sets the error and re-renders. It returns true so the Enter path reports the key as handled.
    /// </summary>
    private Task<bool> Say(string messageAr)
    {
        _error = messageAr;
        StateHasChanged();
        return Task.FromResult(true);
    }
}
