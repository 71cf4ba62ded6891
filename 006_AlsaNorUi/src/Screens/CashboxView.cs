/*
 * Renders the cash-desk screen from a CashboxViewModel reached through the inherited Vm property.
 * The screen has four areas: a form for adding an expense category, the expense entry fields, a
 * form for a drawer cash movement with no document, and a cash-book table. An error banner, a
 * summary line and the record-expense button close the screen. Each text box writes its raw string
 * into a Vm property on every keystroke, and each button hands a Vm ICommand to the Btn component.
 * The view does no parsing or checking of its own. The one lookup it does is turning the chosen
 * category's id text back into a category object.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using AlsaNor.Data.Sales;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Screens;

/// <summary>
/// شاشة الخزينة والمصاريف — المصروف النقدي، والحركات النقدية بلا مستندٍ في مستندها،
/// ودفتر القيود.
/// </summary>
/// <remarks>
/// <para>
/// <b>المصروف</b>: اختر فئةً واكتب المبلغ والبيان وسجّل. المصروف يُخصم فورًا من نقد الورديّة،
/// ويُسجَّل القيد باسمك وباسم من وافق عليه.
/// </para>
/// <para>
/// <b>حركة درج بلا مستند</b>: لا تعديل بعد التسجيل —
/// يُصحَّح الخطأ بقيدٍ عكسيٍّ يبقى الاثنان ظاهرين.
/// </para>
/// <para>
/// <b>دفتر النقد</b>: كلُّ حركةٍ على الدرج بنوعها واتجاهها وبيانها ومستخدمها ومبلغها.
/// </para>
/// </remarks>
public class CashboxView : VmView<CashboxViewModel>
{
    /// <summary>
    /// Builds the whole screen on every render. The integer passed to each builder call is a fixed
    /// sequence number for that spot in the code, and the renderer diffs successive trees by it.
    /// Inside each foreach, every item reuses the same numbers, so SetKey is what lets the diff
    /// match items across renders. Inserting a step means giving it a number not already used in
    /// this method.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "screen cashbox");
        __builder.AddMarkupContent(2, "<div><h1 class=\"h-screen\">الخزينة والمصاريف</h1>\r\n        <div class=\"muted mt-8\">المصروف يُخصم فورًا من نقد الورديّة ويُسجَّل باسمك وباسم من وافق عليه. لا يمكن تعديله ولا حذفه بعد التسجيل — يُصحَّح الخطأ بقيد عكسي يبقى الاثنان ظاهرين في الدفتر.</div></div>\r\n\r\n    ");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "cash-grid cash-grid-cat");
        __builder.AddMarkupContent(5, "<label for=\"cash-newcat\">فئة جديدة (المحروقات · الكهرباء · إيجار…)</label>\r\n        <span></span>\r\n        ");
        __builder.OpenElement(6, "input");
        __builder.AddAttribute(7, "id", "cash-newcat");
        // The box shows whatever Vm.NewCategoryNameAr holds. The oninput handler writes it back on
        // each keystroke, not on blur, so the view model always has the current text when the
        // add-category command runs.
        __builder.AddAttribute(8, "value", Vm.NewCategoryNameAr);
        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(9, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>((object)this, (System.Action<Microsoft.AspNetCore.Components.ChangeEventArgs>)(e => Vm.NewCategoryNameAr = Text(e))));
        __builder.CloseElement();
        __builder.AddMarkupContent(10, "\r\n        ");
        __builder.OpenComponent<AlsaNor.Ui.Components.Btn>(11);
        __builder.AddComponentParameter(12, "Class", "cash-btn-130");
        __builder.AddComponentParameter(13, "Text", "إضافة فئة");
        // The view binds only the command. The Btn component decides how it is run, so any rule
        // about when a category may be added lives behind AddCategoryCommand.
        __builder.AddComponentParameter(14, "Command", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Windows.Input.ICommand>(((System.Windows.Input.ICommand)(Vm.AddCategoryCommand))));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(15, "\r\n\r\n    ");
        __builder.OpenElement(16, "div");
        __builder.AddAttribute(17, "class", "cash-grid cash-grid-expense");
        __builder.AddMarkupContent(18, "<label for=\"cash-cat\">الفئة</label>\r\n        ");
        __builder.AddMarkupContent(19, "<label for=\"cash-amount\">المبلغ (دينار)</label>\r\n        ");
        __builder.AddMarkupContent(20, "<label for=\"cash-note\">البيان</label>\r\n        ");
        __builder.OpenElement(21, "select");
        __builder.AddAttribute(22, "id", "cash-cat");
        // The select is driven by the category id as a string, or by an empty string when nothing
        // is selected. The empty string matches the blank option below, so a null SelectedCategory
        // shows as no choice.
        __builder.AddAttribute(23, "value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(((string)(Vm.SelectedCategory?.Id.ToString() ?? string.Empty))));
        // The change goes through OnCategoryChanged instead of a direct assignment, because the
        // select yields only the id text and the view model holds a category object.
        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(24, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>((object)this, (System.Action<Microsoft.AspNetCore.Components.ChangeEventArgs>)(OnCategoryChanged)));
        __builder.OpenElement(25, "option");
        // Adds a value attribute with no given value, making a blank first option. Picking it
        // sends text that matches no category id, so OnCategoryChanged sets SelectedCategory to
        // null.
        __builder.AddAttribute(26, "value");
        __builder.CloseElement();
        foreach (ExpenseCategoryListing category in Vm.Categories)
        {
            __builder.OpenElement(27, "option");
            __builder.AddAttribute(28, "value", ((object)(category.Id)));
            // Keys each option by the category object. Two identical keys among these siblings
            // make the renderer throw, so Vm.Categories must not list the same object twice.
            __builder.SetKey((object)(category));
            __builder.AddContent(29, category.NameAr);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(30, "\r\n        ");
        __builder.OpenElement(31, "input");
        __builder.AddAttribute(32, "id", "cash-amount");
        __builder.AddAttribute(33, "class", "ltr");
        // The numeric input mode is only a keyboard hint. Any text still reaches Vm.AmountText
        // unchanged, and turning it into an amount is left to the view model.
        __builder.AddAttribute(34, "inputmode", "numeric");
        __builder.AddAttribute(35, "autocomplete", "off");
        __builder.AddAttribute(36, "value", Vm.AmountText);
        // Stores the typed amount as text. For example, typing 2500 sets AmountText to "2500", and
        // a cleared box sets it to an empty string through Text.
        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(37, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>((object)this, (System.Action<Microsoft.AspNetCore.Components.ChangeEventArgs>)(e => Vm.AmountText = Text(e))));
        __builder.CloseElement();
        __builder.AddMarkupContent(38, "\r\n        ");
        __builder.OpenElement(39, "input");
        __builder.AddAttribute(40, "id", "cash-note");
        __builder.AddAttribute(41, "value", Vm.NoteAr);
        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(42, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>((object)this, (System.Action<Microsoft.AspNetCore.Components.ChangeEventArgs>)(e => Vm.NoteAr = Text(e))));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(43, "\r\n\r\n    ");
        __builder.OpenElement(44, "div");
        __builder.AddAttribute(45, "class", "cash-grid cash-grid-drawer");
        __builder.AddMarkupContent(46, "<label for=\"cash-move\">حركة نقد (بلا مستند)</label>\r\n        ");
        __builder.AddMarkupContent(47, "<label for=\"cash-move-amount\">المبلغ (دينار)</label>\r\n        ");
        __builder.AddMarkupContent(48, "<label for=\"cash-move-note\">البيان</label>\r\n        <span></span>\r\n        ");
        __builder.OpenElement(49, "select");
        __builder.AddAttribute(50, "id", "cash-move");
        // Unlike the category list, this select keeps the raw movement code string in
        // Vm.DrawerMove and has no blank option. Whichever code the user picks is stored as is.
        __builder.AddAttribute(51, "value", Vm.DrawerMove);
        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(52, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>((object)this, (System.Action<Microsoft.AspNetCore.Components.ChangeEventArgs>)(e => Vm.DrawerMove = Text(e))));
        foreach (var move in Vm.DrawerMoves)
        {
            __builder.OpenElement(53, "option");
            __builder.AddAttribute(54, "value", move.Code);
            // Keys each option by its code, so the codes in Vm.DrawerMoves must be distinct or
            // rendering throws.
            __builder.SetKey((object)(move.Code));
            __builder.AddContent(55, move.LabelAr);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(56, "\r\n        ");
        __builder.OpenElement(57, "input");
        __builder.AddAttribute(58, "id", "cash-move-amount");
        __builder.AddAttribute(59, "class", "ltr");
        __builder.AddAttribute(60, "inputmode", "numeric");
        __builder.AddAttribute(61, "autocomplete", "off");
        __builder.AddAttribute(62, "value", Vm.DrawerAmountText);
        // The drawer amount is held separately from the expense amount. Filling one form leaves
        // the other's text untouched.
        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(63, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>((object)this, (System.Action<Microsoft.AspNetCore.Components.ChangeEventArgs>)(e => Vm.DrawerAmountText = Text(e))));
        __builder.CloseElement();
        __builder.AddMarkupContent(64, "\r\n        ");
        __builder.OpenElement(65, "input");
        __builder.AddAttribute(66, "id", "cash-move-note");
        __builder.AddAttribute(67, "value", Vm.DrawerNoteAr);
        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(68, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>((object)this, (System.Action<Microsoft.AspNetCore.Components.ChangeEventArgs>)(e => Vm.DrawerNoteAr = Text(e))));
        __builder.CloseElement();
        __builder.AddMarkupContent(69, "\r\n        ");
        __builder.OpenComponent<AlsaNor.Ui.Components.Btn>(70);
        __builder.AddComponentParameter(71, "Class", "cash-btn-160");
        __builder.AddComponentParameter(72, "Text", "تسجيل الحركة");
        // The drawer movement is recorded by its own command, separate from RecordCommand at the
        // bottom of the screen, so the two forms are submitted independently.
        __builder.AddComponentParameter(73, "Command", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Windows.Input.ICommand>(((System.Windows.Input.ICommand)(Vm.RecordDrawerCashCommand))));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(74, "\r\n\r\n    ");
        __builder.OpenElement(75, "div");
        __builder.AddAttribute(76, "class", "col grow cash-book");
        __builder.OpenElement(77, "div");
        __builder.AddAttribute(78, "class", "row");
        __builder.AddMarkupContent(79, "<span class=\"bold grow\">دفتر النقد — كل حركة على الدرج</span>\r\n            ");
        __builder.OpenComponent<AlsaNor.Ui.Components.Btn>(80);
        __builder.AddComponentParameter(81, "Class", "cash-btn-120");
        __builder.AddComponentParameter(82, "Text", "قيد عكسي");
        // The reverse button sits above the table. The only link the view gives it to a row is the
        // Vm.SelectedLine set when a row is clicked.
        __builder.AddComponentParameter(83, "Command", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Windows.Input.ICommand>(((System.Windows.Input.ICommand)(Vm.ReverseCommand))));
        __builder.CloseComponent();
        __builder.AddMarkupContent(84, "\r\n            ");
        __builder.OpenComponent<AlsaNor.Ui.Components.Btn>(85);
        __builder.AddComponentParameter(86, "Class", "cash-btn-90");
        __builder.AddComponentParameter(87, "Text", "تحديث");
        __builder.AddComponentParameter(88, "Command", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Windows.Input.ICommand>(((System.Windows.Input.ICommand)(Vm.RefreshCashBookCommand))));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(89, "\r\n        ");
        __builder.OpenElement(90, "div");
        __builder.AddAttribute(91, "class", "table-wrap cash-book-list");
        __builder.OpenElement(92, "table");
        __builder.AddAttribute(93, "class", "care-table");
        __builder.AddMarkupContent(94, "<thead><tr><th style=\"width:140px\">النوع</th>\r\n                        <th style=\"width:80px\">الاتجاه</th>\r\n                        <th style=\"width:220px\">البيان</th>\r\n                        <th style=\"width:140px\">المستخدم</th>\r\n                        <th class=\"num\" style=\"width:130px\">المبلغ</th></tr></thead>\r\n                ");
        __builder.OpenElement(95, "tbody");
        // Each cash-book row becomes one table row. The selection highlight is worked out again on
        // every render by comparing the row with Vm.SelectedLine.
        foreach (CashBookRow row in Vm.CashBook)
        {
            __builder.OpenElement(96, "tr");
            // The class is built by concatenation. The selected row gets "clickable selected" and
            // every other row gets "clickable " with a trailing space, because adding null to a
            // string adds nothing.
            __builder.AddAttribute(97, "class", "clickable " + (row == Vm.SelectedLine ? "selected" : null));
            // The lambda captures the row of its own loop pass, since each foreach pass has a
            // fresh variable. A click therefore selects the row clicked, not the last row listed.
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(98, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, (System.Action)(() => Vm.SelectedLine = row)));
            // Rows are keyed by the row object, so the selection and the row's DOM element stay
            // matched when the list is reloaded or reordered, as long as the same objects come
            // back.
            __builder.SetKey((object)(row));
            __builder.OpenElement(99, "td");
            __builder.AddContent(100, row.ClassAr);
            __builder.CloseElement();
            __builder.AddMarkupContent(101, "\r\n                            ");
            __builder.OpenElement(102, "td");
            __builder.AddContent(103, row.DirectionAr);
            __builder.CloseElement();
            __builder.AddMarkupContent(104, "\r\n                            ");
            __builder.OpenElement(105, "td");
            __builder.AddContent(106, row.DetailAr);
            __builder.CloseElement();
            __builder.AddMarkupContent(107, "\r\n                            ");
            __builder.OpenElement(108, "td");
            __builder.AddContent(109, row.ActorAr);
            __builder.CloseElement();
            __builder.AddMarkupContent(110, "\r\n                            ");
            __builder.OpenElement(111, "td");
            __builder.AddAttribute(112, "class", "num");
            __builder.OpenElement(113, "span");
            __builder.AddAttribute(114, "class", "ltr");
            // The amount is placed in a left-to-right span inside a numeric cell, so a figure
            // already formatted by the view model keeps its digit order in the right-to-left page.
            __builder.AddContent(115, row.AmountAr);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(116, "\r\n            ");
        __builder.OpenComponent<AlsaNor.Ui.Components.CareStateBlock>(117);
        // The empty-state block is shown only when the cash book has zero rows. The table and its
        // header are still rendered above it in that case.
        __builder.AddComponentParameter(118, "Visible", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(((bool)(Vm.CashBook.Count == 0))));
        __builder.AddComponentParameter(119, "Title", "لا حركةَ في الصندوق بعد");
        __builder.AddComponentParameter(120, "Detail", "كلُّ إيداعٍ وسحبٍ وبيعةٍ نقديّة يُقيَّد هنا باسم من فعله ولحظةِ فعله.");
        __builder.CloseComponent();
        __builder.CloseElement();
        // The totals line is left out entirely when CashBookTotalsAr is null or empty, rather than
        // shown as an empty bold div.
        if (!string.IsNullOrEmpty(Vm.CashBookTotalsAr))
        {
            __builder.OpenElement(121, "div");
            __builder.AddAttribute(122, "class", "bold");
            __builder.AddContent(123, Vm.CashBookTotalsAr);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(124, "\r\n\r\n    ");
        __builder.OpenElement(125, "div");
        __builder.AddAttribute(126, "class", "row top");
        __builder.OpenElement(127, "div");
        __builder.AddAttribute(128, "class", "col grow");
        __builder.OpenComponent<AlsaNor.Ui.Components.CareBanner>(129);
        // The banner is always placed and always given ErrorMessageAr as it stands. Whether an
        // empty message shows anything is up to CareBanner.
        __builder.AddComponentParameter(130, "Text", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(((string)(Vm.ErrorMessageAr))));
        __builder.CloseComponent();
        // Like the totals, the summary div exists only while SummaryAr has text.
        if (!string.IsNullOrEmpty(Vm.SummaryAr))
        {
            __builder.OpenElement(131, "div");
            __builder.AddContent(132, Vm.SummaryAr);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(133, "\r\n        ");
        __builder.OpenComponent<AlsaNor.Ui.Components.Btn>(134);
        __builder.AddComponentParameter(135, "Class", "cash-btn-180");
        __builder.AddComponentParameter(136, "Text", "تسجيل المصروف");
        __builder.AddComponentParameter(137, "Command", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Windows.Input.ICommand>(((System.Windows.Input.ICommand)(Vm.RecordCommand))));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Turns a change event's value into a string. A null value becomes an empty string, and any
    /// other value is converted with ToString. For example, a value of 12 becomes "12".
    /// </summary>
    private static string Text(Microsoft.AspNetCore.Components.ChangeEventArgs e) => e.Value?.ToString() ?? string.Empty;

    /// <summary>
    /// Matches the select's text against each category id's ToString and takes the first match. The
    /// blank option, or an id that is no longer listed, gives null. If two categories share an id,
    /// the earlier one wins.
    /// </summary>
    private void OnCategoryChanged(Microsoft.AspNetCore.Components.ChangeEventArgs e)
    {
        string? key = Text(e);
        Vm.SelectedCategory = Vm.Categories.FirstOrDefault(c => c.Id.ToString() == key);
    }
}
