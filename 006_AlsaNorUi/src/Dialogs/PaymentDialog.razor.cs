using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Dialogs;

/// <summary>
/// PAY-01, PAY-02, DESIGN.md §8.3 — Tender overlay. Confirm yields true;
/// cancel yields false.
/// </summary>
public sealed class PaymentDialog : VmView<PaymentDialogViewModel>
{
    /// <summary>One mode per button; the chord in its label.</summary>
    private static readonly (TenderMode Mode, string Labelled)[] Modes =
    [
        (TenderMode.Cash, "نقد (C)"),
        (TenderMode.Card, "بطاقة (K)"),
        (TenderMode.Split, "مقسّم (Ctrl+S)"),
        (TenderMode.Credit, "آجل"),
    ];

    /// <summary>The parent <see cref="PosDialogs"/> owns lifetime and result.</summary>
    [Parameter]
    public DialogReference Dialog { get; set; } = null!;

    /// <remarks>
    /// The cash field, focused here on first render; the frame is told not to
    /// focus its first field itself.
    /// </remarks>
    private ElementReference _tendered;

    [Inject]
    private IJSRuntime Js { get; set; } = null!;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DialogFrame>(0);
        builder.AddComponentParameter(1, "Dialog", Dialog);
        builder.AddComponentParameter(2, "Title", "الدفع");
        builder.AddComponentParameter(3, "Size", "wide");
        // Enter always goes to ConfirmAsync, which claims the key even when the tender is invalid,
        // so Enter never falls through to close or submit anything else.
        builder.AddComponentParameter(4, "OnEnter", new Func<Task<bool>>(ConfirmAsync));
        builder.AddComponentParameter(5, "OnKey", new Func<string, Task<bool>>(OnKeyAsync));
        // Returning true claims the key; false lets the frame or the screen handle it. Only C, K
        // and Ctrl+S are claimed, so Credit is reached by its button alone.
        builder.AddComponentParameter(6, "FocusFirst", false);
        // Body and footer are re-evaluated on each render of this view, so the mode buttons,
        // fields and the Disabled state follow the view model without extra wiring.
        builder.AddAttribute(7, "ChildContent", (RenderFragment)RenderBody);
        builder.AddAttribute(8, "Footer", (RenderFragment)RenderFooter);
        builder.CloseComponent();
    }

    /// <summary>The amounts, the mode buttons and the fields the mode asks for.</summary>
    private void RenderBody(RenderTreeBuilder body)
    {
        body.OpenElement(0, "div");
        body.AddAttribute(1, "class", "row");
        body.AddMarkupContent(2, "<span class=\"pay-due-label\">المطلوب</span>\n<span class=\"grow\"></span>\n");
        body.OpenElement(3, "span");
        body.AddAttribute(4, "class", "pay-due num");
        body.AddContent(5, Vm.DueText);
        body.CloseElement();
        body.CloseElement();

        body.OpenElement(6, "div");
        body.AddMarkupContent(7, "إجمالي الفاتورة ");
        body.OpenElement(8, "b");
        body.AddAttribute(9, "class", "num");
        body.AddContent(10, Vm.TotalText);
        body.CloseElement();
        body.CloseElement();

        body.OpenElement(11, "div");
        body.AddAttribute(12, "class", "muted");
        body.AddMarkupContent(13, "قبل التقريب ");
        body.OpenElement(14, "span");
        body.AddAttribute(15, "class", "num");
        body.AddContent(16, Vm.InvoiceText);
        body.CloseElement();
        body.AddMarkupContent(17, " — تقريب النقد ");
        body.OpenElement(18, "span");
        body.AddAttribute(19, "class", "num");
        body.AddContent(20, Vm.RoundingText);
        body.CloseElement();
        body.CloseElement();

        body.OpenElement(21, "div");
        body.AddAttribute(22, "class", "row wrap mt-8");
        body.AddAttribute(23, "role", "radiogroup");
        body.AddAttribute(24, "aria-label", "طريقة الدفع");
        // Sequence numbers 25 to 31 repeat on every pass; the buttons are siblings of one element,
        // so the diff pairs them by position and the order of Modes must stay fixed.
        foreach (var (mode, labelled) in Modes)
        {
            body.OpenElement(25, "button");
            body.AddAttribute(26, "type", "button");
            body.AddAttribute(27, "role", "radio");
            body.AddAttribute(28, "aria-checked", Vm.Mode == mode);
            body.AddAttribute(29, "class", "btn pay-mode " + (Vm.Mode == mode ? "active" : null));
            // Each lambda closes over its own loop variable, so each button sets the mode it shows
            // and not the last one in the list.
            body.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                Vm.Mode = mode;
            }));
            body.AddContent(31, labelled);
            body.CloseElement();
        }
        body.CloseElement();

        // Split adds a card field and a credit field; whatever is left of the due amount is
        // presumably cash, which is why HasCash, not Mode, decides the tendered field below.
        if (Vm.Mode == TenderMode.Split)
        {
            body.OpenElement(32, "div");
            body.AddAttribute(33, "class", "row wrap");
            body.AddMarkupContent(34, "<span>على البطاقة</span>\n");
            body.OpenElement(35, "input");
            body.AddAttribute(36, "class", "pay-money ltr");
            body.AddAttribute(37, "inputmode", "numeric");
            body.AddAttribute(38, "value", Vm.CardAmountText);
            body.AddAttribute(39, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                Vm.CardAmountText = Text(e);
            }));
            body.SetUpdatesAttributeName("value");
            body.CloseElement();
            body.AddMarkupContent(40, "<span>بالأجل</span>\n");
            body.OpenElement(41, "input");
            body.AddAttribute(42, "class", "pay-money ltr");
            body.AddAttribute(43, "inputmode", "numeric");
            body.AddAttribute(44, "value", Vm.CreditAmountText);
            body.AddAttribute(45, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                Vm.CreditAmountText = Text(e);
            }));
            body.SetUpdatesAttributeName("value");
            body.CloseElement();
            body.CloseElement();
        }

        if (Vm.HasCash)
        {
            body.OpenElement(46, "div");
            body.AddAttribute(47, "class", "row wrap");
            body.AddMarkupContent(48, "<span class=\"bold\">المستلم</span>\n");
            body.OpenElement(49, "input");
            body.AddAttribute(50, "class", "pay-money ltr");
            body.AddAttribute(51, "inputmode", "numeric");
            body.AddAttribute(52, "value", Vm.TenderedText);
            // Each keystroke writes straight to the view model, so CanConfirm, the change and the
            // debt line are current by the next render.
            body.AddAttribute(53, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                Vm.TenderedText = Text(e);
            }));
            // The browser's text goes into the tree before the handler runs, so on the web a render
            // answering an earlier keystroke does not send back the older text over the newer one.
            body.SetUpdatesAttributeName("value");
            // The reference is captured only while the cash field exists; when HasCash is false it
            // keeps its old or default value, so the focus call below is guarded by HasCash.
            body.AddElementReferenceCapture(54, reference => _tendered = reference);
            body.CloseElement();
            body.AddMarkupContent(55, "<span class=\"bold\">الباقي</span>\n<span class=\"grow\"></span>\n");
            body.OpenElement(56, "span");
            body.AddAttribute(57, "class", "pay-change num");
            body.AddContent(58, Vm.ChangeText);
            body.CloseElement();
            body.CloseElement();
        }

        if (!string.IsNullOrEmpty(Vm.ErrorMessageAr))
        {
            body.OpenElement(59, "div");
            body.AddAttribute(60, "class", "bold danger-text");
            body.AddContent(61, Vm.ErrorMessageAr);
            body.CloseElement();
        }

        if (!string.IsNullOrEmpty(Vm.ReceiptWarningAr))
        {
            body.OpenElement(62, "div");
            body.AddAttribute(63, "class", "bold");
            body.AddContent(64, Vm.ReceiptWarningAr);
            body.CloseElement();
        }

        body.OpenElement(65, "div");
        body.AddMarkupContent(66, "دين الزبون بعد هذه الفاتورة ");
        body.OpenElement(67, "b");
        body.AddAttribute(68, "class", "num");
        body.AddContent(69, Vm.DebtAfterText);
        body.CloseElement();
        body.CloseElement();
    }

    /// <summary>Confirm and cancel.</summary>
    private void RenderFooter(RenderTreeBuilder footer)
    {
        footer.OpenComponent<Btn>(0);
        footer.AddComponentParameter(1, "Kind", "primary");
        footer.AddComponentParameter(2, "Class", "large");
        footer.AddComponentParameter(3, "Text", "تأكيد الدفع");
        footer.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create(this, () => ConfirmAsync()));
        // The button mirrors CanConfirm, and ConfirmAsync checks it again, because Enter reaches
        // ConfirmAsync without going through the button.
        footer.AddComponentParameter(5, "Disabled", !Vm.CanConfirm);
        footer.CloseComponent();

        footer.OpenComponent<Btn>(6);
        footer.AddComponentParameter(7, "Class", "large");
        footer.AddComponentParameter(8, "Text", "إلغاء");
        footer.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create(this, () =>
        {
            // Closing with false tells the parent the tender was abandoned; a true result comes
            // only from ConfirmAsync.
            Dialog.Close(false);
        }));
        footer.CloseComponent();
    }

    /// <inheritdoc />
    /// <remarks>
    /// Validation runs once when the view model arrives, then again on each
    /// change of the tender terms.
    /// </remarks>
    protected override void OnViewModelSet()
    {
        // Subscribed here and removed in Dispose; without the removal a longer-lived view model
        // would keep this component alive and keep calling it.
        Vm.PropertyChanged += OnChanged;
        // The first check runs before any change arrives, so a credit tender opened on an
        // over-limit customer shows its error at once.
        Vm.ValidateCreditCommand.Execute(null);
    }

    /// <inheritdoc />
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && Vm.HasCash)
        {
            // Preselect: a cash tender goes straight in the field; a cashless
            // one has no figure to type over, so it stays on the buttons.
            try
            {
                // The view model is set before the first render, so HasCash here describes the
                // same markup that captured _tendered.
                await Js.InvokeVoidAsync("trio.focus", _tendered, true);
            }
            catch (JSDisconnectedException)
            {
                // The circuit went down under the focus call; there is
                // nothing to focus and nothing the caller can do.
            }
        }
    }

    /// <remarks>
    /// Only a change to the tender terms re-runs the credit check.
    /// </remarks>
    private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The tendered cash and the card amount are left out: they do not change the credit owed,
        // so the check would only repeat itself.
        if (e.PropertyName is nameof(Vm.Mode) or nameof(Vm.CustomerId)
            or nameof(Vm.CreditAmountText))
        {
            Vm.ValidateCreditCommand.Execute(null);
        }
    }

    /// <summary>The new value of a form field, from its <c>oninput</c> event.</summary>
    private static string Text(ChangeEventArgs e) => e.Value?.ToString() ?? string.Empty;

    /// <summary>Puts the tender in the mode its key names; other keys are passed on.</summary>
    private Task<bool> OnKeyAsync(string chord)
    {
        TenderMode? mode = chord switch
        {
            "C" => TenderMode.Cash,
            "K" => TenderMode.Card,
            "Ctrl+S" => TenderMode.Split,
            _ => null,
        };
        // The pattern both tests for null and unwraps the nullable, so set is a plain TenderMode
        // below.
        if (mode is not { } set)
        {
            return Task.FromResult(false);
        }

        Vm.Mode = set;
        return Task.FromResult(true);
    }

    /// <summary>
    /// PAY-02 — ignored outside a valid tender: the screen keeps its own
    /// Enter handling rather than passing it on to close anything.
    /// </summary>
    private Task<bool> ConfirmAsync()
    {
        if (Vm.CanConfirm)
        {
            Dialog.Close(true);
        }

        return Task.FromResult(true);
    }

    /// <inheritdoc />
    public override void Dispose()
    {
        // Detach before the base dispose, matching the subscription in OnViewModelSet.
        Vm.PropertyChanged -= OnChanged;
        base.Dispose();
    }
}
