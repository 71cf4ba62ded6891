using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Dialogs;

/// <summary>
/// POS-13 — the line's quantity as a typed unit count: the fastest way to set a
/// line a shopper wants by the hundred.
/// </summary>
/// <remarks>
/// The stepper remains the way to nudge one unit; this is for moving a line by a
/// known amount. The number is base units: the dialog names the unit so the
/// shopper never has to convert.
///
/// A typed 0 <i>removes</i> the line. So the dialog is a way to remove a line,
/// not only to resize one; the hint under the field says so.
/// </remarks>
public sealed class QuantityDialog : ComponentBase
{
    /// <summary>The largest figure the field accepts, far past any real line.</summary>
    /// <remarks>
    /// The dialog refuses a figure past it rather than handing it to the basket.
    /// </remarks>
    public const long TypedCeiling = 10_000;

    /// <summary>The host owns placement and the single open dialog.</summary>
    [Parameter]
    public DialogReference Dialog { get; set; } = null!;

    /// <summary>The line being resized. Read, not edited: the host applies the result.</summary>
    [Parameter, EditorRequired]
    public PosBasketLine Line { get; set; } = null!;

    /// <summary>The field's text, seeded from the line in <see cref="OnInitialized"/>.</summary>
    private string _text = string.Empty;

    /// <summary>A refusal to show; null hides it.</summary>
    private string? _error;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DialogFrame>(0);
        builder.AddComponentParameter(1, "Dialog", Dialog);
        builder.AddComponentParameter(2, "Title", "تعديل الكمية");
        builder.AddComponentParameter(3, "Size", "narrow");
        builder.AddComponentParameter(4, "OnEnter", new Func<Task<bool>>(ApplyAsync));
        builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderBody);
        builder.AddAttribute(6, "Footer", (RenderFragment)RenderFooter);
        builder.CloseComponent();
    }

    /// <summary>The line, its unit, the figure field and any refusal.</summary>
    private void RenderBody(RenderTreeBuilder body)
    {
        body.OpenElement(0, "div");
        body.AddAttribute(1, "class", "bold sa-line-name");
        body.AddContent(2, Line.NameAr);
        body.CloseElement();

        body.OpenElement(3, "div");
        body.AddAttribute(4, "class", "muted");
        body.AddMarkupContent(5, "الوحدة: ");
        body.AddContent(6, Line.BaseUnitAr);
        body.CloseElement();

        body.AddMarkupContent(7, "<div class=\"sa-field-head\">الكمية</div>\n");
        body.OpenElement(8, "input");
        body.AddAttribute(9, "class", "ltr sa-figure-box");
        body.AddAttribute(10, "inputmode", "numeric");
        body.AddAttribute(11, "autocomplete", "off");
        // autofocus puts the caret in the field at once, so the cashier can type over the figure
        // without reaching for the mouse.
        body.AddAttribute(12, "autofocus");
        body.AddAttribute(13, "value", _text);
        body.AddAttribute(14, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            // Only the text is kept on input; parsing and refusal wait until Apply or Enter, so a
            // half-typed figure is never judged.
            _text = e.Value?.ToString() ?? string.Empty;
        }));
        body.CloseElement();
        body.AddMarkupContent(15, "<div class=\"muted small\">اكتب صفرًا لحذف السطر من السلة.</div>");

        if (_error != null)
        {
            body.OpenElement(16, "div");
            body.AddAttribute(17, "class", "danger-text");
            body.AddContent(18, _error);
            body.CloseElement();
        }
    }

    /// <summary>Apply and cancel.</summary>
    private void RenderFooter(RenderTreeBuilder footer)
    {
        footer.OpenComponent<Btn>(0);
        footer.AddComponentParameter(1, "Kind", "primary");
        footer.AddComponentParameter(2, "Text", "تطبيق");
        footer.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create(this, () => ApplyAsync()));
        footer.CloseComponent();

        footer.OpenComponent<Btn>(4);
        footer.AddComponentParameter(5, "Text", "إلغاء");
        footer.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create(this, () =>
        {
            // Cancel, unlike Close, carries no figure, so the host leaves the line as it was.
            Dialog.Cancel();
        }));
        footer.CloseComponent();
    }

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        // Invariant culture keeps the seed in ASCII digits with no group separators, which is the
        // only form the parse in ApplyAsync accepts back.
        _text = Line.QtyBase.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Closes the dialog with the typed figure, or says why it cannot: a figure
    /// that was not typed, one that is no count at all, and one past any real
    /// line all stop here rather than reaching the basket.
    /// </summary>
    private Task<bool> ApplyAsync()
    {
        // Surrounding spaces are trimmed first; a field of only spaces then counts as empty and
        // gets the prompt, not the parse error.
        var text = _text.Trim();
        if (text.Length == 0)
        {
            return Say("أدخل الكمية، أو صفرًا لحذف السطر.");
        }

        // NumberStyles.None accepts digits only: no sign, no separators, no decimal point and no
        // inner spaces. A negative figure or "1,000" fails here, so qty is never below 0 past this
        // point. A figure too large for long also fails here rather than at the ceiling.
        if (!long.TryParse(text, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var qty))
        {
            return Say("الكمية تُكتب رقمًا صحيحًا موجبًا، بلا فاصلة.");
        }

        // 10000 passes and 10001 is refused; 0 passes through and reaches the host as a removal.
        if (qty > TypedCeiling)
        {
            // Invariant culture keeps the ceiling printed as 10000 in ASCII digits, matching what
            // the field accepts.
            return Say(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"الكمية أكبر من أن تكون صحيحة ({TypedCeiling} حدٌّ أعلى للكتابة). راجع الرقم."));
        }

        // The figure goes back through the dialog result; the host, not this dialog, changes the
        // basket and treats 0 as removing the line.
        Dialog.Close(qty);
        return Task.FromResult(true);
    }

    /// <summary>Shows a refusal and stays: the figure is typed again, not the dialog reopened.</summary>
    private Task<bool> Say(string messageAr)
    {
        _error = messageAr;
        // The refusal comes from a key or click handler, so the render is asked for here to show
        // the message straight away.
        StateHasChanged();
        // True marks Enter as handled even on a refusal, so the dialog stays open for the figure
        // to be corrected.
        return Task.FromResult(true);
    }
}
