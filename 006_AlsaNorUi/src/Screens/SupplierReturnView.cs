/*
 * Renders the supplier-return screen from a SupplierReturnViewModel. Three dropdowns and a
 * credit-note input write straight back to the view model. A table of return lines has editable
 * quantities, and buttons hand the view model's remove, reprint and post commands to Btn. The
 * highlighted row is held in this view's own _selected field rather than in the view model, and is
 * passed as the remove command's parameter. Dropdown changes arrive as strings and are mapped back
 * to view-model objects by list position or by Code; values that match nothing are ignored. After
 * the first render the load command runs, tracked per view-model instance in a static table.
 */
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Windows.Input;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Screens;

public class SupplierReturnView : VmView<SupplierReturnViewModel>
{
    /// <summary>
    /// Keyed by view-model instance so the marker outlives this component being disposed and
    /// recreated when the screen is reopened. Entries do not keep a view model alive: once it is
    /// collected, its entry goes too. The stored object is only a marker, since only the key's
    /// presence is ever checked.
    /// </summary>
    private static readonly ConditionalWeakTable<SupplierReturnViewModel, object> _loaded = new();

    /// <summary>
    /// Position of the selected supplier in Suppliers, used as the select's value because option
    /// values are list indices. It is -1 when nothing is selected, and also when the selected
    /// supplier is not in the list, since IndexOf returns -1.
    /// </summary>
    private int SupplierIndex
    {
        get => Vm.SelectedSupplier is null ? -1 : Vm.Suppliers.IndexOf(Vm.SelectedSupplier);
    }

    /// <summary>
    /// Row highlighted in the table and passed to the remove command. It is compared by reference,
    /// lives only as long as this component, and is set by clicking a row or focusing its quantity
    /// input.
    /// </summary>
    private SupplierReturnLine? _selected;

    /// <summary>
    /// Maps a null event value to an empty string, so the handlers below always get a string.
    /// </summary>
    private static string Text(ChangeEventArgs e) => e.Value?.ToString() ?? string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-tab d-pad-24");
        builder.AddMarkupContent(2, "<div class=\"mb-16\"><h1 class=\"h-screen\">إرجاع بضاعة إلى المورّد</h1>\r\n        <div class=\"muted d-mt-6\">ترحيل المرتجع يخصم الكمية من الرصيد فورًا ويطبع سندًا يوقّعه المستلم. لا تُحرَّك أي نقدية هنا.</div></div>\r\n\r\n    ");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "d-grid4 d-mb-12");
        builder.AddMarkupContent(5, "<label for=\"sr-supplier\">المورّد</label>\r\n        ");
        builder.AddMarkupContent(6, "<label for=\"sr-reason\">السبب</label>\r\n        ");
        builder.AddMarkupContent(7, "<label for=\"sr-settlement\">التسوية</label>\r\n        ");
        builder.AddMarkupContent(8, "<label for=\"sr-credit\">رقم الإشعار الدائن (إن وُجد)</label>\r\n        ");

        builder.OpenElement(9, "select");
        builder.AddAttribute(10, "id", "sr-supplier");
        builder.AddAttribute(11, "value", SupplierIndex);
        builder.AddAttribute(12, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSupplierChosen));
        // With no supplier selected, a blank option with value -1 is added so the select shows
        // nothing chosen instead of appearing to pick the first supplier. OnSupplierChosen rejects
        // -1, so choosing this option leaves the selection unchanged.
        if (SupplierIndex < 0)
        {
            builder.OpenElement(13, "option");
            builder.AddAttribute(14, "value", "-1");
            builder.CloseElement();
        }
        // Option values are list indices, so OnSupplierChosen maps a choice back by position. This
        // relies on Suppliers keeping the same order between this render and the change event.
        for (var index = 0; index < Vm.Suppliers.Count; index++)
        {
            builder.OpenElement(15, "option");
            builder.AddAttribute(16, "value", index);
            builder.AddContent(17, Vm.Suppliers[index].NameAr);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(18, "\r\n        ");

        builder.OpenElement(19, "select");
        builder.AddAttribute(20, "id", "sr-reason");
        // Reads Code off SelectedReason directly, so SelectedReason must be non-null whenever this
        // renders. The same holds for SelectedSettlement below.
        builder.AddAttribute(21, "value", Vm.SelectedReason.Code);
        builder.AddAttribute(22, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnReasonChosen));
        foreach (var reason in Vm.Reasons)
        {
            builder.OpenElement(23, "option");
            builder.AddAttribute(24, "value", reason.Code);
            builder.AddContent(25, reason.LabelAr);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(26, "\r\n        ");

        builder.OpenElement(27, "select");
        builder.AddAttribute(28, "id", "sr-settlement");
        builder.AddAttribute(29, "value", Vm.SelectedSettlement.Code);
        builder.AddAttribute(30, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSettlementChosen));
        foreach (var settlement in Vm.SettlementTypes)
        {
            builder.OpenElement(31, "option");
            builder.AddAttribute(32, "value", settlement.Code);
            builder.AddContent(33, settlement.LabelAr);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(34, "\r\n        ");

        builder.OpenElement(35, "input");
        builder.AddAttribute(36, "id", "sr-credit");
        builder.AddAttribute(37, "class", "ltr");
        builder.AddAttribute(38, "value", Vm.CreditNoteNo);
        // Writes the raw text to the view model on every keystroke, not only when the field loses
        // focus.
        builder.AddAttribute(39, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { Vm.CreditNoteNo = Text(e); }));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(40, "\r\n\r\n    ");

        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "table-wrap d-minh-160");
        builder.OpenElement(43, "table");
        builder.AddAttribute(44, "class", "care-table");
        builder.AddMarkupContent(45, "<thead><tr><th style=\"min-width:240px\">الصنف</th>\r\n                    <th>الدفعة</th>\r\n                    <th>الصلاحية</th>\r\n                    <th class=\"num\">الرصيد (وحدات)</th>\r\n                    <th>الكمية المُرجَعة</th>\r\n                    <th>الحالة</th>\r\n                    <th class=\"num\">كلفة الوحدة (فلس)</th></tr></thead>\r\n            ");
        builder.OpenElement(46, "tbody");
        foreach (var line in Vm.Lines)
        {
            builder.OpenElement(47, "tr");
            // Builds "clickable selected" for the highlighted row and "clickable " for the others,
            // because concatenating null adds nothing.
            builder.AddAttribute(48, "class", "clickable " + (ReferenceEquals(line, _selected) ? "selected" : null));
            builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _selected = line; }));
            // Keys each row by its line object, so when a line is removed the renderer drops that
            // row. Otherwise, input values and focus could shift onto the neighbouring rows.
            builder.SetKey(line);

            builder.OpenElement(50, "td");
            builder.AddContent(51, line.ItemNameAr);
            builder.CloseElement();
            builder.AddMarkupContent(52, "\r\n                        ");

            builder.OpenElement(53, "td");
            builder.AddAttribute(54, "class", "ltr");
            builder.AddContent(55, line.BatchNo);
            builder.CloseElement();
            builder.AddMarkupContent(56, "\r\n                        ");

            builder.OpenElement(57, "td");
            builder.AddAttribute(58, "class", "ltr");
            builder.AddContent(59, line.ExpiryDate);
            builder.CloseElement();
            builder.AddMarkupContent(60, "\r\n                        ");

            builder.OpenElement(61, "td");
            builder.AddAttribute(62, "class", "num");
            builder.AddContent(63, line.OnHandText);
            builder.CloseElement();
            builder.AddMarkupContent(64, "\r\n                        ");

            builder.OpenElement(65, "td");
            builder.OpenElement(66, "input");
            builder.AddAttribute(67, "class", "compact ltr d-w100");
            builder.AddAttribute(68, "inputmode", "numeric");
            builder.AddAttribute(69, "value", line.QtyText);
            // Stores exactly what was typed, on each keystroke; no parsing or range check happens
            // in this view.
            builder.AddAttribute(70, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { line.QtyText = Text(e); }));
            // Focusing the quantity box also selects its row, so tabbing into a row makes it the
            // target of the remove button.
            builder.AddAttribute(71, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _selected = line; }));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(72, "\r\n                        ");

            builder.OpenElement(73, "td");
            builder.AddContent(74, line.StatusText);
            builder.CloseElement();
            builder.AddMarkupContent(75, "\r\n                        ");

            builder.OpenElement(76, "td");
            builder.AddAttribute(77, "class", "num");
            builder.AddContent(78, line.UnitCostText);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(79, "\r\n        ");

        builder.OpenComponent<CareStateBlock>(80);
        // Shown only when there are no lines; the table and its header still render above it.
        builder.AddComponentParameter(81, "Visible", Vm.Lines.Count == 0);
        builder.AddComponentParameter(82, "Title", "لم يُضَف سطرٌ إلى هذا المرتجَع");
        builder.AddComponentParameter(83, "Detail", "اختر الصنفَ ثمّ الدفعةَ التي تُرجِعها بعينها — الكلفةُ تخرج بسعر دفعتها هي لا بمتوسّط.");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(84, "\r\n\r\n    ");

        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "class", "d-supret-foot");
        builder.AddMarkupContent(87, "<label for=\"sr-notes\">ملاحظات</label>\r\n        <span></span>\r\n        ");
        builder.OpenElement(88, "input");
        builder.AddAttribute(89, "id", "sr-notes");
        builder.AddAttribute(90, "value", Vm.Notes);
        builder.AddAttribute(91, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { Vm.Notes = Text(e); }));
        builder.CloseElement();
        builder.AddMarkupContent(92, "\r\n        ");

        builder.OpenElement(93, "div");
        builder.AddAttribute(94, "class", "row");

        builder.OpenComponent<Btn>(95);
        builder.AddComponentParameter(96, "Text", "حذف السطر المحدّد");
        builder.AddComponentParameter(97, "Class", "d-w150");
        builder.AddComponentParameter(98, "Command", (ICommand)Vm.RemoveLineCommand);
        // Passes the current highlight, which is null when no row has been picked.
        builder.AddComponentParameter(99, "Parameter", _selected);
        // Clears the highlight when the button is clicked, so the next render does not pass a
        // stale line as the remove parameter.
        builder.AddComponentParameter(100, "OnClick", EventCallback.Factory.Create(this, () => { _selected = null; }));
        // Keeps the footer buttons out of the keyboard tab order, so Tab moves between the form
        // inputs and quantity boxes.
        builder.AddComponentParameter(101, "tabindex", "-1");
        builder.CloseComponent();
        builder.AddMarkupContent(102, "\r\n            ");

        builder.OpenComponent<Btn>(103);
        builder.AddComponentParameter(104, "Text", "إعادة طباعة");
        builder.AddComponentParameter(105, "Class", "d-w140");
        builder.AddComponentParameter(106, "Command", (ICommand)Vm.ReprintCommand);
        builder.AddComponentParameter(107, "tabindex", "-1");
        builder.CloseComponent();
        builder.AddMarkupContent(108, "\r\n            ");

        builder.OpenComponent<Btn>(109);
        builder.AddComponentParameter(110, "Kind", "primary");
        builder.AddComponentParameter(111, "Text", "ترحيل المرتجع وطباعة السند");
        builder.AddComponentParameter(112, "Class", "d-w220");
        builder.AddComponentParameter(113, "Command", (ICommand)Vm.PostCommand);
        builder.AddComponentParameter(114, "tabindex", "-1");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        // The summary block is emitted only when there is text; the error banner below is always
        // emitted and given the message as is.
        if (!string.IsNullOrEmpty(Vm.SummaryAr))
        {
            builder.OpenElement(115, "div");
            builder.AddAttribute(116, "class", "d-summary-h1 mt-8");
            builder.AddContent(117, Vm.SummaryAr);
            builder.CloseElement();
        }

        builder.OpenComponent<CareBanner>(118);
        builder.AddComponentParameter(119, "Text", Vm.ErrorMessageAr);
        builder.AddComponentParameter(120, "Class", "mt-8");
        builder.CloseComponent();
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Loads only on the first render, and only if this view model has not loaded before, or
        // its supplier list is still empty (a supplier added on the suppliers tab since).
        // Returning to the screen keeps unsaved lines.
        if (firstRender && (!_loaded.TryGetValue(Vm, out _) || Vm.Suppliers.Count == 0))
        {
            // The marker is recorded before the load is awaited. A load that fails therefore still
            // counts as done, unless it leaves Suppliers empty, in which case the next first
            // render retries.
            _loaded.AddOrUpdate(Vm, new object());
            await Run(Vm.LoadCommand, null);
        }
    }

    private void OnSupplierChosen(ChangeEventArgs e)
    {
        // Ignores text that does not parse and any index outside the list, so the selection stays
        // as it was. For example, with three suppliers "2" selects Suppliers[2], while "-1" or "3"
        // changes nothing.
        if (int.TryParse(Text(e), out var index) && index >= 0 && index < Vm.Suppliers.Count)
        {
            Vm.SelectedSupplier = Vm.Suppliers[index];
        }
    }

    private void OnReasonChosen(ChangeEventArgs e)
    {
        // Matches on Code with ordinal string equality, so the first reason whose code equals the
        // chosen value wins. An unknown code leaves the current reason in place.
        var reason = Vm.Reasons.FirstOrDefault(r => r.Code == Text(e));
        if (reason is not null)
        {
            Vm.SelectedReason = reason;
        }
    }

    private void OnSettlementChosen(ChangeEventArgs e)
    {
        // Same lookup as for reasons, against SettlementTypes: the first match by Code is taken,
        // and an unknown code changes nothing.
        var settlement = Vm.SettlementTypes.FirstOrDefault(s => s.Code == Text(e));
        if (settlement is not null)
        {
            Vm.SelectedSettlement = settlement;
        }
    }
}
