/*
 * Renders a stock-count screen from a StockCountViewModel by building the Blazor render tree in
 * code. BuildRenderTree opens one root div and calls four section renderers in a fixed order: due
 * locations, session scope, the count-lines table, then count entry with post and cancel controls.
 * It ends with an optional summary and a banner. Every shown value is read from Vm, and every
 * input writes straight back to a Vm property or hands a Vm command to a Btn, so the view keeps no
 * state of its own. OnViewModelSet connects an owner-approval prompt from the session to the view
 * model.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;
using AlsaNor.Desktop.Composition;
using AlsaNor.Desktop.ViewModels;

namespace AlsaNor.Ui.Screens;

/// <summary>
/// View for a StockCountViewModel; Vm and Session come from the VmView base, and all screen data
/// flows through Vm.
/// </summary>
public class StockCountView : VmView<StockCountViewModel>
{
    /// <summary>
    /// Sequence numbers rise across this method and all four helpers (0–1 root, 2–31 due, 33–67
    /// scope, 69–116 table, 118–172 count, 173–177 tail). Each call site must keep its own constant
    /// number for diffing, so new elements need fresh numbers rather than reused ones. Calling the
    /// helpers in another order changes the DOM order but not the numbering.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "stk");

        RenderDueSection(builder);
        builder.AddMarkupContent(32, "\r\n\r\n    ");
        RenderScopeSection(builder);
        builder.AddMarkupContent(68, "\r\n\r\n    ");
        RenderLinesTable(builder);
        builder.AddMarkupContent(117, "\r\n\r\n    ");
        RenderCountSection(builder);

        // string.IsNullOrEmpty skips the summary div for both null and "", so no empty box is
        // drawn.
        if (!string.IsNullOrEmpty(Vm.SummaryAr))
        {
            builder.OpenElement(173, "div");
            builder.AddAttribute(174, "class", "stk-summary");
            builder.AddContent(175, Vm.SummaryAr);
            builder.CloseElement();
        }

        // The banner is emitted on every render, even when ErrorMessageAr is null or empty. It
        // takes 176–177 after the summary's 173–175, so the numbers stay ascending whether or not
        // that branch ran.
        builder.OpenComponent<CareBanner>(176);
        builder.AddComponentParameter(177, "Text", Vm.ErrorMessageAr);
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the heading, the explanatory note and the refresh button bound to LoadDueCommand,
    /// followed by one row per entry in Vm.Due.
    /// </summary>
    private void RenderDueSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "col gap-4");
        builder.AddMarkupContent(4, "<h1 class=\"h-screen\">الجرد</h1>\r\n        ");
        builder.AddMarkupContent(5, "<div class=\"muted\">اكتب ما هو موجود فعلًا على الرفّ. البيع مستمر أثناء الجرد، ويُحسب الفرق مقابل رصيد لحظة العدّ — فأي بيع يقع بعد عدّ الدفعة يبقى كما هو ولا يُلغى بالترحيل.</div>\r\n        ");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "row mt-8");
        builder.AddMarkupContent(8, "<span class=\"bold\">الإيقاع — الأولى بالجرد</span>\r\n            ");
        builder.OpenComponent<Btn>(9);
        builder.AddComponentParameter(10, "Text", "حدّث الإيقاع");
        builder.AddComponentParameter(11, "Command", Vm.LoadDueCommand);
        builder.AddComponentParameter(12, "Class", "stk-w140");
        builder.CloseComponent();
        builder.CloseElement();

        // With zero due entries the list container is left out entirely, and only the heading,
        // note and refresh row remain.
        if (Vm.Due.Count > 0)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "sk-due");
            // Every iteration reuses sequences 15–31 and sets no key, so the diff matches due rows
            // by position. Reordering Due updates the row texts in place.
            foreach (var due in Vm.Due)
            {
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "row sk-due-row");

                builder.OpenElement(17, "span");
                builder.AddAttribute(18, "class", "sk-due-loc");
                builder.AddContent(19, due.LocationAr);
                builder.CloseElement();
                builder.AddMarkupContent(20, "\r\n                        ");

                builder.OpenElement(21, "span");
                builder.AddAttribute(22, "class", "sk-due-n ltr num");
                builder.AddContent(23, due.BatchCountText);
                builder.CloseElement();
                builder.AddMarkupContent(24, "\r\n                        ");

                builder.OpenElement(25, "span");
                builder.AddAttribute(26, "class", "sk-due-v ltr num");
                builder.AddContent(27, due.ValueText);
                builder.CloseElement();
                builder.AddMarkupContent(28, "\r\n                        ");

                builder.OpenElement(29, "span");
                builder.AddAttribute(30, "class", "muted");
                builder.AddContent(31, due.LastCountedAr);
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the scope picker, the location-code field, the blind-count checkbox, the open-session
    /// button and the progress text.
    /// </summary>
    private void RenderScopeSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "sk-scope");
        builder.AddMarkupContent(35, "<label class=\"stk-label\" for=\"sk-scope\">نطاق الجرد</label>\r\n        ");
        builder.AddMarkupContent(36, "<label class=\"stk-label\" for=\"sk-loc\">رمز الموقع (للرفّ فقط)</label>\r\n        <span></span><span></span><span></span>\r\n        ");

        builder.OpenElement(37, "select");
        builder.AddAttribute(38, "id", "sk-scope");
        builder.AddAttribute(39, "class", "stk-w200");
        // SelectedScope is dereferenced without a null check, so Vm must always hold a selected
        // scope before this renders.
        builder.AddAttribute(40, "value", Vm.SelectedScope.Code);
        // Changes go through PickScope, which accepts only codes present in Vm.Scopes instead of
        // writing raw text into the view model.
        builder.AddAttribute(41, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PickScope));
        foreach (var scope in Vm.Scopes)
        {
            builder.OpenElement(42, "option");
            builder.AddAttribute(43, "value", scope.Code);
            // Keying options by Code lets the diff match them by scope when the Scopes list
            // changes. The codes must be unique within one select.
            builder.SetKey(scope.Code);
            builder.AddContent(44, scope.LabelAr);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(45, "\r\n        ");

        builder.OpenElement(46, "input");
        builder.AddAttribute(47, "id", "sk-loc");
        builder.AddAttribute(48, "value", Vm.LocationCode);
        // The field is disabled whenever NeedsLocation is false. Any text already typed remains in
        // LocationCode.
        builder.AddAttribute(49, "disabled", !Vm.NeedsLocation);
        // oninput pushes every keystroke into Vm. A null event value becomes an empty string, so
        // this handler never sets LocationCode to null.
        builder.AddAttribute(50, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Vm.LocationCode = e.Value?.ToString() ?? string.Empty));
        builder.CloseElement();
        builder.AddMarkupContent(51, "\r\n        ");

        builder.OpenElement(52, "label");
        builder.AddAttribute(53, "class", "check");
        builder.OpenElement(54, "input");
        builder.AddAttribute(55, "type", "checkbox");
        builder.AddAttribute(56, "checked", Vm.BlindCount);
        builder.AddAttribute(57, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Vm.BlindCount = e.Value is bool isChecked && isChecked));
        builder.CloseElement();
        builder.AddMarkupContent(58, "عدّ أعمى\r\n        ");
        builder.CloseElement();
        builder.AddMarkupContent(59, "\r\n        ");

        builder.OpenComponent<Btn>(60);
        builder.AddComponentParameter(61, "Text", "فتح جلسة جرد");
        builder.AddComponentParameter(62, "Command", Vm.OpenSessionCommand);
        builder.AddComponentParameter(63, "Class", "stk-w170");
        builder.CloseComponent();
        builder.AddMarkupContent(64, "\r\n        ");

        builder.OpenElement(65, "span");
        builder.AddAttribute(66, "class", "bold sk-progress");
        builder.AddContent(67, Vm.ProgressAr);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the fixed header row, one clickable row per Vm.Lines entry, and an empty-state block
    /// that shows when there are no lines.
    /// </summary>
    private void RenderLinesTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(69, "div");
        builder.AddAttribute(70, "class", "table-wrap stk-fill stk-min200");

        builder.OpenElement(71, "table");
        builder.AddAttribute(72, "class", "care-table");
        builder.AddMarkupContent(73, "<thead><tr><th style=\"min-width:200px\">الصنف</th>\r\n                    <th style=\"min-width:120px\">الدفعة</th>\r\n                    <th style=\"min-width:100px\">الموقع</th>\r\n                    <th style=\"min-width:110px\">رصيد البداية</th>\r\n                    <th style=\"min-width:100px\">المعدود</th>\r\n                    <th style=\"min-width:90px\">الفرق</th>\r\n                    <th style=\"min-width:130px\">الصلاحية</th>\r\n                    <th class=\"num\" style=\"min-width:150px\">كلفة الوحدة (فلس)</th></tr></thead>\r\n            ");

        builder.OpenElement(74, "tbody");
        foreach (var line in Vm.Lines)
        {
            builder.OpenElement(75, "tr");
            // The static object.Equals tolerates a null SelectedLine. Unselected rows get
            // "clickable " with a trailing space, and the matching row gets "clickable selected".
            builder.AddAttribute(76, "class", "clickable " + (Equals(line, Vm.SelectedLine) ? "selected" : null));
            // foreach gives each iteration a fresh line variable, so every row's click assigns its
            // own line to SelectedLine.
            builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Vm.SelectedLine = line));

            builder.OpenElement(78, "td");
            builder.AddContent(79, line.ItemNameAr);
            builder.CloseElement();
            builder.AddMarkupContent(80, "\r\n                        ");

            builder.OpenElement(81, "td");
            builder.OpenElement(82, "span");
            builder.AddAttribute(83, "class", "ltr");
            builder.AddContent(84, line.BatchNo);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(85, "\r\n                        ");

            builder.OpenElement(86, "td");
            builder.AddContent(87, line.LocationCode);
            builder.CloseElement();
            builder.AddMarkupContent(88, "\r\n                        ");

            builder.OpenElement(89, "td");
            builder.OpenElement(90, "span");
            builder.AddAttribute(91, "class", "ltr num");
            builder.AddContent(92, line.SystemText);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(93, "\r\n                        ");

            builder.OpenElement(94, "td");
            builder.OpenElement(95, "span");
            builder.AddAttribute(96, "class", "ltr num");
            builder.AddContent(97, line.CountedText);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(98, "\r\n                        ");

            builder.OpenElement(99, "td");
            builder.OpenElement(100, "span");
            builder.AddAttribute(101, "class", "ltr num bold");
            builder.AddContent(102, line.VarianceText);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(103, "\r\n                        ");

            builder.OpenElement(104, "td");
            builder.OpenElement(105, "span");
            builder.AddAttribute(106, "class", "ltr");
            builder.AddContent(107, line.ExpiryDate);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(108, "\r\n                        ");

            builder.OpenElement(109, "td");
            builder.AddAttribute(110, "class", "num ltr");
            builder.AddContent(111, line.UnitCostText);
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(112, "\r\n        ");

        builder.OpenComponent<CareStateBlock>(113);
        // The header row is always rendered; with Count == 0 the state block is made visible
        // beneath an empty tbody.
        builder.AddComponentParameter(114, "Visible", Vm.Lines.Count == 0);
        builder.AddComponentParameter(115, "Title", "لا سطرَ في هذا الجرد");
        builder.AddComponentParameter(116, "Detail", "اختر قسمًا أو صنفًا فتُضاف دفعاتُه برصيدها المسجَّل، ثمّ اكتب ما عددتَه فعلًا.");
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the pack and loose-unit inputs for the selected line, the record button, the running
    /// variance, the post button, and the cancel-reason field with its button.
    /// </summary>
    private void RenderCountSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(118, "div");
        builder.AddAttribute(119, "class", "sk-count");
        builder.AddMarkupContent(120, "<label class=\"stk-label\" for=\"sk-packs\">العلب</label>\r\n        ");
        builder.AddMarkupContent(121, "<label class=\"stk-label\" for=\"sk-qty\">فرط (وحدات)</label>\r\n        ");

        builder.OpenElement(122, "span");
        builder.AddAttribute(123, "class", "muted");
        // With no selected line, the ?. yields null and the hint span renders empty; the same
        // applies to LotHintAr below.
        builder.AddContent(124, Vm.SelectedLine?.PackHintAr);
        builder.CloseElement();
        builder.AddMarkupContent(125, "\r\n        ");

        builder.OpenElement(126, "span");
        builder.AddAttribute(127, "class", "muted sk-span2 sk-lot");
        builder.AddContent(128, Vm.SelectedLine?.LotHintAr);
        builder.CloseElement();
        builder.AddMarkupContent(129, "\r\n\r\n        ");

        builder.OpenElement(130, "input");
        builder.AddAttribute(131, "id", "sk-packs");
        builder.AddAttribute(132, "class", "ltr stk-w110");
        builder.AddAttribute(133, "inputmode", "numeric");
        builder.AddAttribute(134, "value", Vm.PacksText);
        // The property pattern is true only when a line is selected and its HasPack is false. With
        // no selection the packs field stays enabled.
        builder.AddAttribute(135, "disabled", Vm.SelectedLine is { HasPack: false });
        builder.AddAttribute(136, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Vm.PacksText = e.Value?.ToString() ?? string.Empty));
        builder.CloseElement();
        builder.AddMarkupContent(137, "\r\n        ");

        builder.OpenElement(138, "input");
        builder.AddAttribute(139, "id", "sk-qty");
        builder.AddAttribute(140, "class", "ltr stk-w140");
        builder.AddAttribute(141, "inputmode", "numeric");
        builder.AddAttribute(142, "value", Vm.CountedQtyText);
        // Same null-to-empty handling as the packs field, so CountedQtyText is never set to null
        // from here.
        builder.AddAttribute(143, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Vm.CountedQtyText = e.Value?.ToString() ?? string.Empty));
        builder.CloseElement();
        builder.AddMarkupContent(144, "\r\n        ");

        builder.OpenComponent<Btn>(145);
        builder.AddComponentParameter(146, "Text", "تسجيل العدّ");
        builder.AddComponentParameter(147, "Command", Vm.RecordCountCommand);
        builder.AddComponentParameter(148, "Class", "stk-w150");
        builder.CloseComponent();
        builder.AddMarkupContent(149, "\r\n        ");

        builder.OpenElement(150, "span");
        builder.AddAttribute(151, "class", "bold sk-running");
        builder.AddContent(152, Vm.RunningVarianceAr);
        builder.CloseElement();
        builder.AddMarkupContent(153, "\r\n        ");

        builder.OpenComponent<Btn>(154);
        // The post button alone gets the "primary" Kind. Its approval step is supplied through
        // Vm.ApprovalPrompt in OnViewModelSet.
        builder.AddComponentParameter(155, "Kind", "primary");
        builder.AddComponentParameter(156, "Text", "ترحيل الجرد");
        builder.AddComponentParameter(157, "Command", Vm.PostCommand);
        builder.AddComponentParameter(158, "Class", "stk-w200");
        builder.CloseComponent();
        builder.AddMarkupContent(159, "\r\n\r\n        ");

        builder.AddMarkupContent(160, "<label class=\"stk-label sk-cancel-label\" for=\"sk-cancel\">سبب الإلغاء</label>\r\n        ");
        builder.OpenElement(161, "input");
        builder.AddAttribute(162, "id", "sk-cancel");
        builder.AddAttribute(163, "class", "sk-span3");
        builder.AddAttribute(164, "value", Vm.CancelReason);
        // The reason is kept on Vm as typed, so CancelSessionCommand reads whatever text is
        // current when the button runs.
        builder.AddAttribute(165, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Vm.CancelReason = e.Value?.ToString() ?? string.Empty));
        builder.CloseElement();
        builder.AddMarkupContent(166, "\r\n        ");

        builder.OpenElement(167, "div");
        builder.AddAttribute(168, "class", "sk-cancel-btn");
        builder.OpenComponent<Btn>(169);
        builder.AddComponentParameter(170, "Text", "ألغِ الجلسة");
        builder.AddComponentParameter(171, "Command", Vm.CancelSessionCommand);
        builder.AddComponentParameter(172, "Class", "stk-w200");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Gives the view model a way to ask for owner approval before posting or cancelling, using the
    /// session's IApprovalPrompter.
    /// </summary>
    protected override void OnViewModelSet()
    {
        // The prompter is resolved once here and captured by the lambda, so later prompts reuse
        // this instance.
        IApprovalPrompter prompter = Session.Get<IApprovalPrompter>();
        // ??= assigns only when ApprovalPrompt is null, so a prompt already set on the view model
        // is kept, and running this again does not replace it.
        Vm.ApprovalPrompt ??= () => prompter.PromptAsync("ترحيل الجرد أو إلغاؤه يحتاج موافقة المالك.");
    }

    /// <summary>
    /// Maps the select's value back to a scope object by exact Code match; a null value is compared
    /// as "".
    /// </summary>
    private void PickScope(ChangeEventArgs e)
    {
        var code = e.Value?.ToString() ?? string.Empty;
        var choice = Vm.Scopes.FirstOrDefault(s => s.Code == code);
        // An unmatched code leaves SelectedScope unchanged instead of clearing it, which keeps the
        // non-null selection the select relies on.
        if (choice is not null) Vm.SelectedScope = choice;
    }
}
