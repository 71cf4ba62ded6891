/*
 * Renders the stock write-off screen entirely from a StockWriteOffViewModel. The user searches for
 * an item by name or barcode, picks one of the matches, clicks one of its batches in a table, and
 * fills in quantity, reason and notes before posting or reprinting. Every input writes straight
 * back into a view model property, and the next render reads those same properties, so the view
 * model holds all of the screen's state. PickItem and PickReason turn the string value of a chosen
 * option back into the matching object. Warnings, the loss preview and the summary appear only
 * when their text is non-empty.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;
using static Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers;

namespace AlsaNor.Ui.Screens;

/// <summary>
/// The class declares no fields, so any re-render after an event rebuilds the whole screen from the
/// state held by the inherited Vm.
/// </summary>
public class StockWriteOffView : VmView<StockWriteOffViewModel>
{
    /// <summary>
    /// The integer in each call is a fixed sequence number for that position, and the renderer uses
    /// it to match old output with new. Reordering or reusing these numbers breaks that matching,
    /// so any new element needs fresh numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "stk");
        // The fixed header text warns that a write-off is final and is recorded with the user, the
        // approver and the loss value. It also says a write-off cannot be edited or deleted, and
        // that writing off stock that has not expired is logged as critical for the owner's
        // review.
        __builder.AddMarkupContent(2, "<div class=\"col gap-4 stk-head\"><h1 class=\"h-screen\">إتلاف مخزون</h1>\r\n        <div class=\"muted\">الإتلاف يخرج البضاعة من الدفتر نهائيًّا، ويُسجَّل باسمك وباسم من وافق عليه وبقيمة الخسارة. لا يمكن تعديله ولا حذفه. إتلاف بضاعة غير منتهية الصلاحية يُسجَّل بدرجة «حرِج» ويظهر في قائمة مراجعة المالك.</div></div>\r\n\r\n    ");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "stk-find");
        __builder.AddMarkupContent(5, "<label class=\"stk-label\" for=\"wo-query\">الصنف (اسم أو باركود)</label>\r\n        <span></span>\r\n        ");
        __builder.AddMarkupContent(6, "<label class=\"stk-label\" for=\"wo-matches\">النتائج</label>\r\n        ");
        __builder.OpenElement(7, "input");
        __builder.AddAttribute(8, "id", "wo-query");
        __builder.AddAttribute(9, "value", Vm.ItemQuery);
        // Each keystroke writes the text into ItemQuery at once, and a null event value becomes an
        // empty string, so the view model never receives null from this box.
        __builder.AddAttribute<ChangeEventArgs>(10, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.ItemQuery = e.Value?.ToString() ?? string.Empty));
        // The browser's text is taken first, so a late render does not undo a scanner's fast typing.
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.AddMarkupContent(11, "\r\n        ");
        __builder.OpenComponent<Btn>(12);
        __builder.AddComponentParameter(13, "Text", "بحث");
        // The search button runs FindItemCommand, and the Matches list and the notices below show
        // whatever that command leaves in the view model.
        __builder.AddComponentParameter(14, "Command", TypeCheck<global::System.Windows.Input.ICommand>(Vm.FindItemCommand));
        __builder.AddComponentParameter(15, "Class", "stk-w110");
        __builder.CloseComponent();
        __builder.AddMarkupContent(16, "\r\n        ");
        __builder.OpenElement(17, "select");
        __builder.AddAttribute(18, "id", "wo-matches");
        // The selected item's id is shown as text, or as an empty string when nothing is selected.
        // That empty value matches the blank first option, so a null SelectedItem leaves the box
        // showing no choice.
        __builder.AddAttribute(19, "value", Vm.SelectedItem?.ItemId.ToString() ?? string.Empty);
        __builder.AddAttribute<ChangeEventArgs>(20, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PickItem));
        __builder.OpenElement(21, "option");
        // The blank option carries an empty value. Choosing it sends an empty key to PickItem, and
        // when no item id prints as an empty string, SelectedItem becomes null.
        __builder.AddAttribute(22, "value");
        __builder.CloseElement();
        foreach (AlsaNor.Data.Inventory.ItemCard item in Vm.Matches)
        {
            __builder.OpenElement(23, "option");
            __builder.AddAttribute(24, "value", item.ItemId);
            // Keying each option by ItemId keeps it tied to its item when the match list changes.
            // Two matches with the same ItemId would give sibling elements duplicate keys, which
            // Blazor rejects when it renders.
            __builder.SetKey((object)item.ItemId);
            __builder.AddContent(25, item.NameAr);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();

        // Each of the three notices appears only when its text is non-null and non-empty, and none
        // of them disables any input on this screen.
        if (!string.IsNullOrEmpty(Vm.LasaWarningAr))
        {
            __builder.OpenElement(26, "div");
            __builder.AddAttribute(27, "class", "danger-text bold");
            __builder.AddContent(28, Vm.LasaWarningAr);
            __builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(Vm.DidYouMeanAr))
        {
            __builder.OpenElement(29, "div");
            __builder.AddAttribute(30, "class", "info-text");
            __builder.AddContent(31, Vm.DidYouMeanAr);
            __builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(Vm.SoundAlikeNoticeAr))
        {
            __builder.OpenElement(32, "div");
            __builder.AddAttribute(33, "class", "warn-text");
            __builder.AddContent(34, Vm.SoundAlikeNoticeAr);
            __builder.CloseElement();
        }

        __builder.OpenElement(35, "div");
        __builder.AddAttribute(36, "class", "table-wrap stk-fill stk-min160");
        __builder.OpenElement(37, "table");
        __builder.AddAttribute(38, "class", "care-table");
        __builder.AddMarkupContent(39, "<thead><tr><th style=\"min-width:160px\">رقم الدفعة</th>\r\n                    <th style=\"min-width:140px\">الصلاحية</th>\r\n                    <th style=\"min-width:120px\">الحالة</th>\r\n                    <th class=\"num\" style=\"min-width:110px\">الرصيد</th>\r\n                    <th class=\"num\" style=\"min-width:170px\">الكلفة/وحدة (فلس)</th></tr></thead>\r\n            ");
        __builder.OpenElement(40, "tbody");
        foreach (CorrectableBatchRow batch in Vm.Batches)
        {
            __builder.OpenElement(41, "tr");
            // Every row gets "clickable", and only the row for which object.Equals with
            // SelectedBatch is true adds "selected". For any other row, null is appended as
            // nothing, which leaves "clickable " with a trailing space.
            __builder.AddAttribute(42, "class", "clickable " + (object.Equals(batch, Vm.SelectedBatch) ? "selected" : null));
            // The lambda captures this iteration's batch, so a click selects exactly that row. The
            // re-render that follows then moves the selected class to it.
            __builder.AddAttribute<MouseEventArgs>(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Vm.SelectedBatch = batch));
            // Rows are keyed by ItemBatchId, so a batch keeps its element when the list changes,
            // and duplicate batch ids among the rows would make rendering fail.
            __builder.SetKey((object)batch.ItemBatchId);
            __builder.OpenElement(44, "td");
            __builder.OpenElement(45, "span");
            __builder.AddAttribute(46, "class", "ltr");
            __builder.AddContent(47, batch.BatchNo);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(48, "\r\n                        ");
            __builder.OpenElement(49, "td");
            __builder.OpenElement(50, "span");
            __builder.AddAttribute(51, "class", "ltr");
            __builder.AddContent(52, batch.ExpiryDate);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(53, "\r\n                        ");
            __builder.OpenElement(54, "td");
            __builder.AddContent(55, batch.StatusText);
            __builder.CloseElement();
            __builder.AddMarkupContent(56, "\r\n                        ");
            __builder.OpenElement(57, "td");
            __builder.AddAttribute(58, "class", "num ltr");
            __builder.AddContent(59, batch.OnHandText);
            __builder.CloseElement();
            __builder.AddMarkupContent(60, "\r\n                        ");
            __builder.OpenElement(61, "td");
            __builder.AddAttribute(62, "class", "num ltr");
            __builder.AddContent(63, batch.UnitCostText);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(64, "\r\n        ");
        __builder.OpenComponent<CareStateBlock>(65);
        // The empty-state block is shown only while Batches holds no rows, and the table header
        // still renders above it.
        __builder.AddComponentParameter(66, "Visible", TypeCheck<bool>(Vm.Batches.Count == 0));
        __builder.AddComponentParameter(67, "Title", "اختر صنفًا يظهر ما يمكن إتلافُه");
        __builder.AddComponentParameter(68, "Detail", "الإتلافُ يقع على دفعةٍ بعينها: رصيدُها وكلفةُ وحدتها هما ما يخرج من المخزون.");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(69, "\r\n\r\n    ");
        __builder.OpenElement(70, "div");
        __builder.AddAttribute(71, "class", "wo-form");
        __builder.AddMarkupContent(72, "<label class=\"stk-label\" for=\"wo-qty\">الكمية (وحدة)</label>\r\n        ");
        __builder.AddMarkupContent(73, "<label class=\"stk-label\" for=\"wo-reason\">السبب</label>\r\n        ");
        __builder.AddMarkupContent(74, "<label class=\"stk-label\" for=\"wo-notes\">ملاحظات</label>\r\n        ");
        __builder.OpenElement(75, "input");
        __builder.AddAttribute(76, "id", "wo-qty");
        __builder.AddAttribute(77, "class", "ltr");
        __builder.AddAttribute(78, "inputmode", "numeric");
        // The quantity stays raw text in QuantityText, and any parsing happens in the view model.
        // The inputmode attribute only asks for a numeric keyboard and does not stop other
        // characters from being typed.
        __builder.AddAttribute(79, "value", Vm.QuantityText);
        __builder.AddAttribute<ChangeEventArgs>(80, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.QuantityText = e.Value?.ToString() ?? string.Empty));
        __builder.CloseElement();
        __builder.AddMarkupContent(81, "\r\n        ");
        __builder.OpenElement(82, "select");
        __builder.AddAttribute(83, "id", "wo-reason");
        // This box uses the same pattern as the item box: the selected reason's Code is shown, or
        // an empty string when no reason is chosen, which matches the blank option.
        __builder.AddAttribute(84, "value", Vm.SelectedReason?.Code ?? string.Empty);
        __builder.AddAttribute<ChangeEventArgs>(85, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PickReason));
        __builder.OpenElement(86, "option");
        __builder.AddAttribute(87, "value");
        __builder.CloseElement();
        foreach (CorrectionReasonChoice reason in Vm.Reasons)
        {
            __builder.OpenElement(88, "option");
            __builder.AddAttribute(89, "value", reason.Code);
            // Options are keyed by reason Code, so two reasons sharing a code would give duplicate
            // keys and make rendering fail.
            __builder.SetKey((object)reason.Code);
            __builder.AddContent(90, reason.LabelAr);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(91, "\r\n        ");
        __builder.OpenElement(92, "input");
        __builder.AddAttribute(93, "id", "wo-notes");
        __builder.AddAttribute(94, "value", Vm.Notes);
        __builder.AddAttribute<ChangeEventArgs>(95, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.Notes = e.Value?.ToString() ?? string.Empty));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(96, "\r\n\r\n    ");
        __builder.OpenElement(97, "div");
        __builder.AddAttribute(98, "class", "row top");
        __builder.OpenElement(99, "div");
        __builder.AddAttribute(100, "class", "col grow gap-4");

        // The loss preview shows only when the view model has set non-empty text for it.
        if (!string.IsNullOrEmpty(Vm.PreviewLossAr))
        {
            __builder.OpenElement(101, "div");
            __builder.AddAttribute(102, "class", "bold");
            __builder.AddContent(103, Vm.PreviewLossAr);
            __builder.CloseElement();
        }

        __builder.OpenComponent<CareBanner>(104);
        // The error text is always passed to CareBanner, and what an empty or null message looks
        // like is left to that component.
        __builder.AddComponentParameter(105, "Text", TypeCheck<string>(Vm.ErrorMessageAr));
        __builder.CloseComponent();

        if (!string.IsNullOrEmpty(Vm.SummaryAr))
        {
            __builder.OpenElement(106, "div");
            __builder.AddContent(107, Vm.SummaryAr);
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.AddMarkupContent(108, "\r\n        ");
        __builder.OpenElement(109, "div");
        __builder.AddAttribute(110, "class", "row");
        __builder.OpenComponent<Btn>(111);
        __builder.AddComponentParameter(112, "Kind", "danger");
        __builder.AddComponentParameter(113, "Text", "تسجيل الإتلاف");
        // Posting is done entirely by PostCommand, using the item, batch, quantity, reason and
        // notes that the inputs above have already written into the view model.
        __builder.AddComponentParameter(114, "Command", TypeCheck<global::System.Windows.Input.ICommand>(Vm.PostCommand));
        __builder.AddComponentParameter(115, "Class", "stk-w180");
        __builder.CloseComponent();
        __builder.AddMarkupContent(116, "\r\n            ");
        __builder.OpenComponent<Btn>(117);
        __builder.AddComponentParameter(118, "Text", "إعادة طباعة");
        // The reprint button only forwards PrintDocumentCommand, and this view gives it no
        // arguments.
        __builder.AddComponentParameter(119, "Command", TypeCheck<global::System.Windows.Input.ICommand>(Vm.PrintDocumentCommand));
        __builder.AddComponentParameter(120, "Class", "stk-w150");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.CloseElement();
    }

    private void PickItem(ChangeEventArgs e)
    {
        string key = e.Value?.ToString() ?? string.Empty;
        // Each match's ItemId.ToString() is compared with the option's value. For example, a key
        // of "42" selects the first card whose id prints as "42". Only the current Matches are
        // searched, so a key that is no longer in the list, or an empty key, sets SelectedItem to
        // null.
        Vm.SelectedItem = Vm.Matches.FirstOrDefault(m => m.ItemId.ToString() == key);
    }
    private void PickReason(ChangeEventArgs e)
    {
        string key = e.Value?.ToString() ?? string.Empty;
        // The == comparison between strings is ordinal and case-sensitive, so only an exact Code
        // match selects a reason. Any other key, including the blank option's empty key, sets
        // SelectedReason to null unless a reason has an empty code.
        Vm.SelectedReason = Vm.Reasons.FirstOrDefault(r => r.Code == key);
    }
}
