/*
 * Renders the customer picker into a DialogFrame, with a search list or a new-customer form
 * depending on the ViewModel's IsAddingCustomer flag. Text inputs write each keystroke back into
 * ViewModel properties, and the buttons run ViewModel commands through Btn. Keys reach this
 * component through the frame's OnKey and OnEnter callbacks: arrows move the ViewModel's
 * highlighted hit and Enter runs the search. The ViewModel's Answered event closes the dialog with
 * Vm.Picked. That subscription is made in OnViewModelSet and removed in Dispose.
 */
using System.Windows.Input;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Dialogs;

/// <summary>
/// Finds the shop's customer or creates a new one. The ViewModel owns the
/// matching rules; this component owns the layout and two things only the host
/// can do:
///
/// <list type="number">
/// <item>moving the highlighted row with ↓ and ↑;</item>
/// <item>keeping the highlighted row in view, which is one DOM call and so never
/// enters the ViewModel.</item>
/// </list>
///
/// The dialog stays open while the ViewModel adds a customer: the body and the
/// footer switch to the new-customer form instead.
/// </summary>
public class CustomerPickerDialog : VmView<CustomerPickerViewModel>
{
    /// <summary>
    /// The open dialog record. OnAnswered closes it with the ViewModel's answer, and the footer's
    /// cancel button cancels it.
    /// </summary>
    [Parameter] public DialogReference Dialog { get; set; } = null!;
    /// <summary>
    /// Used only to scroll the highlighted row into view after an arrow key.
    /// </summary>
    [Inject] private IJSRuntime Js { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DialogFrame>(0);
        builder.AddComponentParameter(1, nameof(DialogFrame.Dialog), Dialog);
        builder.AddComponentParameter(2, nameof(DialogFrame.Title), "اختيار العميل");
        // The frame calls OnKey before OnEnter, and only calls OnEnter for Enter when OnKey
        // returned false. KeyAsync returns false for Enter, so Enter reaches EnterAsync.
        builder.AddComponentParameter(3, nameof(DialogFrame.OnEnter), new Func<Task<bool>>(EnterAsync));
        builder.AddComponentParameter(4, nameof(DialogFrame.OnKey), new Func<string, Task<bool>>(KeyAsync));
        builder.AddComponentParameter(5, nameof(DialogFrame.ChildContent), (RenderFragment)BuildBody);
        // Sequence numbers are fixed literals at each call site, so the renderer can match frames
        // between renders. The body uses its own range (6–88) and the footer starts at 89.
        builder.AddComponentParameter(89, nameof(DialogFrame.Footer), (RenderFragment)BuildFooter);
        builder.CloseComponent();
    }

    private void BuildBody(RenderTreeBuilder builder)
    {
        // Only one of the two bodies is built per render. Flipping IsAddingCustomer swaps the
        // whole body and, in BuildFooter, the button set.
        if (!Vm.IsAddingCustomer) BuildSearch(builder);
        else BuildNewCustomer(builder);

        // Placed after either body, so errors from searching and from saving a new customer appear
        // in the same spot.
        builder.OpenComponent<CareBanner>(87);
        builder.AddComponentParameter(88, "Text", Vm.ErrorMessageAr);
        builder.CloseComponent();
    }

    private void BuildSearch(RenderTreeBuilder builder)
    {
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "row");
        builder.AddMarkupContent(8, "<span>بحث</span> ");
        builder.OpenElement(9, "input");
        builder.AddAttribute(10, "class", "grow");
        builder.AddAttribute(11, "autocomplete", "off");
        builder.AddAttribute(12, "autofocus");
        builder.AddAttribute(13, "value", Vm.SearchText);
        // Writes back on every keystroke, and a null event value becomes an empty string. The rows
        // below change only when the ViewModel changes Results.
        builder.AddAttribute(14, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Vm.SearchText = e.Value?.ToString() ?? string.Empty));
        builder.CloseElement();
        builder.AddMarkupContent(15, " ");
        builder.OpenComponent<Btn>(16);
        builder.AddComponentParameter(17, "Kind", "primary");
        builder.AddComponentParameter(18, "Text", "ابحث");
        builder.AddComponentParameter(19, "Command", (ICommand)Vm.SearchCommand);
        builder.AddComponentParameter(20, "Class", "sa-search-btn");
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(21, " ");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "sa-list sa-customer-list");
        builder.AddAttribute(24, "role", "listbox");
        builder.AddAttribute(25, "aria-label", "الزبائن");
        foreach (var hit in Vm.Results)
        {
            // The static Equals also handles a null SelectedHit, which leaves no row marked as
            // selected.
            var selected = Equals(hit, Vm.SelectedHit);
            builder.OpenElement(26, "div");
            // KeyAsync builds the same "#sa-cust-{id}" selector to scroll to this row, so the two
            // formats must change together.
            builder.AddAttribute(27, "id", $"sa-cust-{hit.CustomerId}");
            builder.AddAttribute(28, "role", "option");
            builder.AddAttribute(29, "aria-selected", selected);
            // Gives "sa-list-item row selected" for the highlighted row and "sa-list-item row "
            // for the others.
            builder.AddAttribute(30, "class", "sa-list-item row " + (selected ? "selected" : null));
            builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Vm.SelectedHit = hit));
            // Keying by the hit lets the renderer keep each DOM row with its customer when Results
            // is reordered or shrinks.
            builder.SetKey(hit);

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "grow");
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "bold");
            builder.AddContent(36, hit.NameAr);
            builder.CloseElement();
            builder.AddMarkupContent(37, " ");
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "muted small");
            builder.AddContent(40, hit.SubtitleAr);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(41, " ");
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "sa-end");
            builder.OpenElement(44, "div");
            builder.AddContent(45, hit.BalanceAr);
            builder.CloseElement();
            builder.AddMarkupContent(46, " ");
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "muted small");
            builder.AddContent(49, hit.CreditAr);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.OpenComponent<CareStateBlock>(50);
        // The empty-state block is always emitted; only its Visible flag follows whether Results
        // is empty.
        builder.AddComponentParameter(51, "Visible", Vm.Results.Count == 0);
        builder.AddComponentParameter(52, "Title", "لا زبونَ يطابق البحث");
        builder.AddComponentParameter(53, "Detail", "اكتب جزءًا من الاسم أو رقمَ الهاتف — أو أنشئ زبونًا جديدًا من الزرّ.");
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void BuildNewCustomer(RenderTreeBuilder builder)
    {
        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "col");
        builder.AddMarkupContent(56, "<h3 class=\"h-section\">زبون جديد</h3> ");

        builder.AddMarkupContent(57, "<div class=\"sa-field-head\">الاسم</div> ");
        builder.OpenElement(58, "input");
        builder.AddAttribute(59, "autocomplete", "off");
        builder.AddAttribute(60, "autofocus");
        builder.AddAttribute(61, "value", Vm.NewNameAr);
        builder.AddAttribute(62, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Vm.NewNameAr = e.Value?.ToString() ?? string.Empty));
        builder.CloseElement();

        builder.AddMarkupContent(63, " ");
        builder.AddMarkupContent(64, "<div class=\"sa-field-head\">الهاتف</div> ");
        builder.OpenElement(65, "input");
        builder.AddAttribute(66, "class", "ltr");
        builder.AddAttribute(67, "autocomplete", "off");
        builder.AddAttribute(68, "inputmode", "tel");
        builder.AddAttribute(69, "value", Vm.NewPhone);
        builder.AddAttribute(70, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Vm.NewPhone = e.Value?.ToString() ?? string.Empty));
        builder.CloseElement();

        builder.AddMarkupContent(71, " ");
        builder.OpenElement(72, "label");
        builder.AddAttribute(73, "class", "check mt-8");
        builder.OpenElement(74, "input");
        builder.AddAttribute(75, "type", "checkbox");
        builder.AddAttribute(76, "checked", Vm.NewIsCreditAllowed);
        builder.AddAttribute(77, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Vm.NewIsCreditAllowed = (bool)e.Value!));
        builder.CloseElement();
        builder.AddMarkupContent(78, "يشتري بالأجل");
        builder.CloseElement();

        builder.AddMarkupContent(79, " ");
        builder.AddMarkupContent(80, "<div class=\"sa-field-head\">سقف الدَّين بالدنانير (اتركه فارغًا لحسابٍ بلا سقف)</div> ");
        builder.OpenElement(81, "input");
        builder.AddAttribute(82, "class", "ltr");
        builder.AddAttribute(83, "autocomplete", "off");
        builder.AddAttribute(84, "inputmode", "numeric");
        builder.AddAttribute(85, "value", Vm.NewCreditLimitText);
        // The credit limit stays raw text here. Any parsing or checking is left to the ViewModel
        // when it creates the customer.
        builder.AddAttribute(86, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Vm.NewCreditLimitText = e.Value?.ToString() ?? string.Empty));
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildFooter(RenderTreeBuilder builder)
    {
        if (!Vm.IsAddingCustomer)
        {
            builder.OpenComponent<Btn>(90);
            builder.AddComponentParameter(91, "Kind", "primary");
            builder.AddComponentParameter(92, "Text", "اختيار");
            // Choose, no-customer and new-customer all go through ViewModel commands. Whichever
            // ends in an answer raises Answered, which closes the dialog.
            builder.AddComponentParameter(93, "Command", (ICommand)Vm.ChooseCommand);
            builder.CloseComponent();
            builder.AddMarkupContent(94, " ");
            builder.OpenComponent<Btn>(95);
            builder.AddComponentParameter(96, "Text", "بلا زبون");
            builder.AddComponentParameter(97, "Command", (ICommand)Vm.ChooseNoCustomerCommand);
            builder.CloseComponent();
            builder.AddMarkupContent(98, " ");
            builder.OpenComponent<Btn>(99);
            builder.AddComponentParameter(100, "Text", "زبون جديد");
            builder.AddComponentParameter(101, "Command", (ICommand)Vm.StartAddingCustomerCommand);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<Btn>(102);
            builder.AddComponentParameter(103, "Kind", "primary");
            builder.AddComponentParameter(104, "Text", "حفظ وإرفاق");
            // Saving and going back are ViewModel commands. The dialog itself stays open until
            // Answered fires.
            builder.AddComponentParameter(105, "Command", (ICommand)Vm.CreateCustomerCommand);
            builder.CloseComponent();
            builder.AddMarkupContent(106, " ");
            builder.OpenComponent<Btn>(107);
            builder.AddComponentParameter(108, "Text", "رجوع");
            builder.AddComponentParameter(109, "Command", (ICommand)Vm.CancelAddingCustomerCommand);
            builder.CloseComponent();
        }

        builder.OpenComponent<Btn>(110);
        builder.AddComponentParameter(111, "Text", "إلغاء");
        // Shown in both modes. It cancels the dialog record directly without running any ViewModel
        // command.
        builder.AddComponentParameter(112, "OnClick", EventCallback.Factory.Create(this, () => Dialog.Cancel()));
        builder.CloseComponent();
    }

    protected override void OnViewModelSet()
    {
        // Paired with the unsubscribe in Dispose, so a closed picker stops reacting to the
        // ViewModel.
        Vm.Answered += OnAnswered;
    }

    /// <summary>
    /// The ViewModel has an answer — a customer or none — so the dialog closes
    /// with it.
    /// </summary>
    private void OnAnswered(object? sender, EventArgs e) => Dialog?.Close(Vm.Picked);

    /// <summary>
    /// Enter searches while the search list is shown and is left unhandled
    /// while the new-customer form is open.
    /// </summary>
    private async Task<bool> EnterAsync()
    {
        // Returning false tells the frame that Enter was not handled while the form is open.
        if (Vm.IsAddingCustomer) return false;
        await Run(Vm.SearchCommand);
        return true;
    }

    private async Task<bool> KeyAsync(string chord)
    {
        // Only the two arrow chords give a step. Any other chord gives 0, which falls through as
        // unhandled.
        var step = chord switch { "ArrowDown" => 1, "ArrowUp" => -1, _ => 0 };
        // The empty-Results guard keeps Results[0] from throwing and keeps the Clamp maximum from
        // being −1.
        if (step == 0 || Vm.IsAddingCustomer || Vm.Results.Count == 0) return false;

        // The ViewModel owns the highlight; the arrows only move it and scroll
        // the new row into view.
        var index = Vm.SelectedHit is { } current ? Vm.Results.IndexOf(current) : -1;
        // With no highlight, or a highlight not in Results (IndexOf gives −1), either arrow lands
        // on row 0. With 5 results and row 4 highlighted, ArrowDown gives Clamp(5, 0, 4) = 4, so
        // the highlight stops at the ends rather than wrapping.
        var target = index < 0 ? 0 : Math.Clamp(index + step, 0, Vm.Results.Count - 1);
        Vm.SelectedHit = Vm.Results[target];
        // If the JS connection is gone, the scroll is skipped. The highlight has already moved,
        // and the key still counts as handled.
        try { await Js.InvokeVoidAsync("trio.scrollIntoView", $"#sa-cust-{Vm.Results[target].CustomerId}"); }
        catch (JSDisconnectedException) { }
        return true;
    }

    public override void Dispose()
    {
        // Vm may be null if the component is disposed before a ViewModel was set, so the
        // unsubscribe only runs when there is one.
        if (Vm is not null) Vm.Answered -= OnAnswered;
        base.Dispose();
    }
}
