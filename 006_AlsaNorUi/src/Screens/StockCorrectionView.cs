/*
 * Renders a stock-correction screen bound to a StockCorrectionViewModel. The user searches for an
 * item, picks it from the results, then picks one of its batches. A form below collects the
 * counted quantity, a mandatory reason, notes and an optional second signature, and posts through
 * the view model's commands. Every input handler writes straight into a Vm property and each
 * render reads back from Vm, so the view keeps no screen state of its own. PickItem and PickReason
 * turn the string values of the two select lists back into the view model's objects.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using AlsaNor.Data.Inventory;
using AlsaNor.Desktop.Composition;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Screens;

/// <summary>التصحيح تصرّف يُسجَّلُ باسم الباحث والسبب لا تعديلٌ في سجلٍّ قائمٍ.</summary>
public class StockCorrectionView : VmView<StockCorrectionViewModel>
{
    /// <summary>
    /// Sequence numbers mark source positions for the diff, so each must stay unique and in source
    /// order when markup is added. Loop bodies reuse the same numbers on every pass, which the
    /// renderer expects, and SetKey tells it which repeated element is which.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "stk");
        // AddMarkupContent inserts raw HTML, so only constant text belongs in these calls;
        // anything from Vm goes through AddContent or AddAttribute.
        builder.AddMarkupContent(2, "<div class=\"col gap-4 stk-head\"><h1 class=\"h-screen\">تصحيح رصيد المخزون</h1>\r\n        <div class=\"muted\">التصحيح يغيّر الرصيد فورًا ويُسجَّل باسمك وبالسبب الذي تختاره. لا يمكن تعديل السبب أو حذف القيد بعد التسجيل — يُصحَّح الخطأ بتصحيح ثانٍ.</div></div>\r\n\r\n    ");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "stk-find");
        builder.AddMarkupContent(5, "<label class=\"stk-label\" for=\"sc-query\">الصنف (اسم أو باركود)</label>\r\n        <span></span>\r\n        ");
        builder.AddMarkupContent(6, "<label class=\"stk-label\" for=\"sc-matches\">النتائج</label>\r\n        ");
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "id", "sc-query");
        // oninput updates Vm.ItemQuery on every keystroke, not just on blur, and a null event
        // value is stored as an empty string.
        builder.AddAttribute(9, "value", Vm.ItemQuery);
        builder.AddAttribute(10, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Vm.ItemQuery = e.Value?.ToString() ?? string.Empty));
        // The browser's text is taken first, so a late render does not undo a scanner's fast typing.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n        ");
        builder.OpenComponent<Btn>(12);
        builder.AddComponentParameter(13, "Text", "بحث");
        // The search itself belongs to Vm.FindItemCommand; this view only lists whatever
        // Vm.Matches holds at render time.
        builder.AddComponentParameter(14, "Command", Vm.FindItemCommand);
        builder.AddComponentParameter(15, "Class", "stk-w110");
        builder.CloseComponent();
        builder.AddMarkupContent(16, "\r\n        ");
        builder.OpenElement(17, "select");
        builder.AddAttribute(18, "id", "sc-matches");
        // With nothing selected the value is empty, which matches the blank first option. For
        // example, ItemId 42 renders as "42" and selects the option whose value is 42.
        builder.AddAttribute(19, "value", Vm.SelectedItem?.ItemId.ToString() ?? string.Empty);
        builder.AddAttribute(20, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PickItem));
        builder.OpenElement(21, "option");
        // The blank option gives the user a way back to "no item", which PickItem turns into a
        // null SelectedItem.
        builder.AddAttribute(22, "value");
        builder.CloseElement();
        foreach (ItemCard card in Vm.Matches)
        {
            builder.OpenElement(23, "option");
            // PickItem matches on ItemId.ToString(), so this rendered value and that comparison
            // must format the id the same way.
            builder.AddAttribute(24, "value", card.ItemId);
            // Keys must be unique among siblings, and the renderer throws on duplicates, so
            // Matches must not repeat an ItemId.
            builder.SetKey(card.ItemId);
            builder.AddContent(25, card.NameAr);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // The three notices render only when their text is non-empty, in a fixed order: danger,
        // then info, then warning.
        if (!string.IsNullOrEmpty(Vm.LasaWarningAr))
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "danger-text bold");
            builder.AddContent(28, Vm.LasaWarningAr);
            builder.CloseElement();
        }
        if (!string.IsNullOrEmpty(Vm.DidYouMeanAr))
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "info-text");
            builder.AddContent(31, Vm.DidYouMeanAr);
            builder.CloseElement();
        }
        if (!string.IsNullOrEmpty(Vm.SoundAlikeNoticeAr))
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "warn-text");
            builder.AddContent(34, Vm.SoundAlikeNoticeAr);
            builder.CloseElement();
        }

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "table-wrap stk-fill stk-min160");
        builder.OpenElement(37, "table");
        builder.AddAttribute(38, "class", "care-table");
        builder.AddMarkupContent(39, "<thead><tr><th style=\"min-width:150px\">الدفعة</th>\r\n                    <th style=\"min-width:140px\">الصلاحية</th>\r\n                    <th style=\"min-width:140px\">الحالة</th>\r\n                    <th style=\"min-width:180px\">الرصيد المسجَّل (وحدات)</th>\r\n                    <th class=\"num\" style=\"min-width:150px\">كلفة الوحدة (فلس)</th></tr></thead>\r\n            ");
        builder.OpenElement(40, "tbody");
        foreach (CorrectableBatchRow batch in Vm.Batches)
        {
            builder.OpenElement(41, "tr");
            // The static object.Equals accepts a null SelectedBatch and otherwise defers to the
            // row type's Equals. A row is highlighted only while SelectedBatch equals one of the
            // rows now in Vm.Batches.
            builder.AddAttribute(42, "class", "clickable " + (Equals(batch, Vm.SelectedBatch) ? "selected" : null));
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Vm.SelectedBatch = batch));
            // Rows are keyed by ItemBatchId, so duplicate batch ids in Vm.Batches would make
            // rendering throw.
            builder.SetKey(batch.ItemBatchId);
            builder.OpenElement(44, "td");
            builder.OpenElement(45, "span");
            builder.AddAttribute(46, "class", "ltr");
            builder.AddContent(47, batch.BatchNo);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(48, "\r\n                        ");
            builder.OpenElement(49, "td");
            builder.OpenElement(50, "span");
            builder.AddAttribute(51, "class", "ltr");
            // Every cell shows text the view model has already formatted. This view does no date,
            // quantity or cost formatting.
            builder.AddContent(52, batch.ExpiryDate);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(53, "\r\n                        ");
            builder.OpenElement(54, "td");
            builder.AddContent(55, batch.StatusText);
            builder.CloseElement();
            builder.AddMarkupContent(56, "\r\n                        ");
            builder.OpenElement(57, "td");
            builder.OpenElement(58, "span");
            builder.AddAttribute(59, "class", "ltr num");
            builder.AddContent(60, batch.OnHandText);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(61, "\r\n                        ");
            builder.OpenElement(62, "td");
            builder.AddAttribute(63, "class", "num ltr");
            builder.AddContent(64, batch.UnitCostText);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(65, "\r\n        ");
        builder.OpenComponent<CareStateBlock>(66);
        // The empty-state block depends only on the batch count, so it shows both before any item
        // is chosen and when the chosen item has no batches.
        builder.AddComponentParameter(67, "Visible", Vm.Batches.Count == 0);
        builder.AddComponentParameter(68, "Title", "اختر صنفًا تظهر دفعاتُه");
        builder.AddComponentParameter(69, "Detail", "التصحيحُ يقع على دفعةٍ بعينها لا على الصنف: رصيدُها المسجَّل وكلفةُ وحدتها أمامك قبل أن تغيّر شيئًا.");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(70, "\r\n\r\n    ");

        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "sc-form");
        builder.AddMarkupContent(73, "<label class=\"stk-label\" for=\"sc-qty\">الكمية الموجودة فعلًا</label>\r\n        ");
        builder.AddMarkupContent(74, "<label class=\"stk-label\" for=\"sc-reason\">السبب (إلزامي)</label>\r\n        ");
        builder.AddMarkupContent(75, "<label class=\"stk-label\" for=\"sc-notes\">ملاحظات</label>\r\n        <span></span>\r\n        ");
        builder.OpenElement(76, "input");
        builder.AddAttribute(77, "id", "sc-qty");
        builder.AddAttribute(78, "class", "ltr stk-w160");
        builder.AddAttribute(79, "inputmode", "numeric");
        // The quantity stays as raw text, and any parsing is left to the view model. inputmode
        // only picks the on-screen keyboard; it does not stop other characters being typed.
        builder.AddAttribute(80, "value", Vm.CountedQtyText);
        builder.AddAttribute(81, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Vm.CountedQtyText = e.Value?.ToString() ?? string.Empty));
        builder.CloseElement();
        builder.AddMarkupContent(82, "\r\n        ");
        builder.OpenElement(83, "select");
        builder.AddAttribute(84, "id", "sc-reason");
        builder.AddAttribute(85, "class", "stk-w200");
        // As with the item list, an empty value selects the blank option when no reason is chosen,
        // and PickReason maps the chosen code back to a CorrectionReasonChoice.
        builder.AddAttribute(86, "value", Vm.SelectedReason?.Code ?? string.Empty);
        builder.AddAttribute(87, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PickReason));
        builder.OpenElement(88, "option");
        builder.AddAttribute(89, "value");
        builder.CloseElement();
        foreach (CorrectionReasonChoice reason in Vm.Reasons)
        {
            builder.OpenElement(90, "option");
            builder.AddAttribute(91, "value", reason.Code);
            // Reason codes act as sibling keys, so Vm.Reasons must not repeat a Code.
            builder.SetKey(reason.Code);
            builder.AddContent(92, reason.LabelAr);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(93, "\r\n        ");
        builder.OpenElement(94, "input");
        builder.AddAttribute(95, "id", "sc-notes");
        builder.AddAttribute(96, "value", Vm.Notes);
        builder.AddAttribute(97, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Vm.Notes = e.Value?.ToString() ?? string.Empty));
        builder.CloseElement();
        builder.AddMarkupContent(98, "\r\n        ");
        builder.OpenComponent<Btn>(99);
        builder.AddComponentParameter(100, "Kind", "primary");
        builder.AddComponentParameter(101, "Text", "تسجيل التصحيح");
        // Posting goes entirely through Vm.PostCommand; the button only binds to it.
        builder.AddComponentParameter(102, "Command", Vm.PostCommand);
        builder.AddComponentParameter(103, "Class", "stk-w200");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(104, "\r\n    ");

        builder.OpenElement(105, "div");
        builder.AddAttribute(106, "class", "row gap-24");
        builder.OpenElement(107, "label");
        builder.AddAttribute(108, "class", "check");
        builder.OpenElement(109, "input");
        builder.AddAttribute(110, "type", "checkbox");
        builder.AddAttribute(111, "checked", Vm.WithSecondSignature);
        builder.AddAttribute(112, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Vm.WithSecondSignature = e.Value is bool isChecked && isChecked));
        builder.CloseElement();
        builder.AddMarkupContent(113, "بتوقيع شخص ثانٍ\r\n        ");
        builder.CloseElement();
        // The difference line renders only when the view model has produced text for it.
        if (!string.IsNullOrEmpty(Vm.DifferenceAr))
        {
            builder.OpenElement(114, "span");
            builder.AddAttribute(115, "class", "bold ltr");
            builder.AddContent(116, Vm.DifferenceAr);
            builder.CloseElement();
        }
        builder.CloseElement();

        if (!string.IsNullOrEmpty(Vm.SummaryAr))
        {
            builder.OpenElement(117, "div");
            builder.AddAttribute(118, "class", "stk-summary");
            builder.AddContent(119, Vm.SummaryAr);
            builder.CloseElement();
        }
        builder.OpenComponent<CareBanner>(120);
        // The banner is always placed and always receives ErrorMessageAr, even when it is empty.
        builder.AddComponentParameter(121, "Text", Vm.ErrorMessageAr);
        builder.CloseComponent();
        builder.CloseElement();
    }

    protected override void OnViewModelSet()
    {
        // The prompter is resolved from Session when the view model is set, and the delegate below
        // captures it.
        var prompter = Session.Get<IApprovalPrompter>();
        // ??= keeps any ApprovalPrompt the view model already has and assigns this one only when
        // the property is null. The delegate returns PromptAsync's result with the witness-code
        // message.
        Vm.ApprovalPrompt ??= () =>
            prompter.PromptAsync(
                "تصحيح الرصيد بتوقيع شخص ثانٍ: يُدخل الشاهدُ رمزَه.");
    }

    private void PickItem(ChangeEventArgs e)
    {
        // The blank option, or an id no longer in Matches, finds nothing, so FirstOrDefault sets
        // SelectedItem to null and clears the choice.
        var key = e.Value?.ToString() ?? string.Empty;
        Vm.SelectedItem = Vm.Matches.FirstOrDefault(m => m.ItemId.ToString() == key);
    }

    private void PickReason(ChangeEventArgs e)
    {
        var key = e.Value?.ToString() ?? string.Empty;
        // Codes are compared with ==, an exact ordinal match, so an empty key or an unknown code
        // clears SelectedReason to null.
        Vm.SelectedReason = Vm.Reasons.FirstOrDefault(r => r.Code == key);
    }
}
