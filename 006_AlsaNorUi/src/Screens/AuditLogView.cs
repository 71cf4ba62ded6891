/*
 * Renders the audit-log screen as a hand-built Blazor render tree over the view model exposed as
 * Vm. The tree holds a chain-check header, a filter row, the event table, an empty-state block and
 * paging buttons. Filter inputs write straight into view-model properties, while each button hands
 * one of the view model's commands to the shared Btn component. Loading starts only after the
 * first render, so the first paint shows whatever Lines holds at that moment. The only state kept
 * in this view is the clicked row, and it is used solely to decide which row is highlighted.
 */
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;
using AlsaNor.Ui.Screens.People;

namespace AlsaNor.Ui.Screens;

/// <summary>
/// Web browser host for focused F-11 <see cref="AuditLogViewModel"/> checks. The shared
/// Desktop ViewModel owns loading, separated filters, paging and chain verification; this
/// adapter keeps the markup thin and does not hide expensive/offline lifecycle work in render.
/// </summary>
public class AuditLogView : VmView<AuditLogViewModel>
{
    /// <summary>
    /// Row the user last clicked, compared by reference; it stays local to this view and is never
    /// passed to the view model.
    /// </summary>
    AuditLogLine? _selected;

    /// <summary>
    /// Each sequence number is fixed to its source location so Blazor's diff can match frames
    /// between renders. Gaps between numbers are harmless, but reusing one number at two different
    /// locations would mislead the diff.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col al");

        // Header: chain check and title.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "row");
        builder.OpenComponent<Btn>(4);
        builder.AddComponentParameter(5, "Text", "تحقّق من السلسلة");
        builder.AddComponentParameter(6, "Command", Vm.VerifyChainCommand);
        builder.AddComponentParameter(7, "Class", "al-verify");
        builder.AddComponentParameter(8, "tabindex", "-1");
        builder.CloseComponent();
        builder.AddMarkupContent(9, "<span class=\"grow\"></span>");
        builder.AddMarkupContent(10, "<h2 class=\"h-screen\">سجلّ التدقيق</h2>");
        builder.CloseElement();

        // The chain status line is left out entirely while ChainMessageAr is null or empty.
        if (!string.IsNullOrEmpty(Vm.ChainMessageAr))
        {
            builder.OpenElement(11, "div");
            // Concatenating null yields "al-chain ", so the intact class appears only when
            // ChainIntact is true.
            builder.AddAttribute(12, "class", "al-chain " + (Vm.ChainIntact ? "intact" : null));
            builder.AddContent(13, Vm.ChainMessageAr);
            builder.CloseElement();
        }

        // Filters.
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "row wrap al-filters");

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "col gap-4");
        builder.AddMarkupContent(18, "<label for=\"al-from\" class=\"micro muted\">من</label>");
        builder.OpenElement(19, "input");
        builder.AddAttribute(20, "id", "al-from");
        builder.AddAttribute(21, "class", "ltr al-date");
        builder.AddAttribute(22, "value", Vm.FromBusinessDate);
        // The text box shows the view model's value and writes every keystroke back. A null event
        // value becomes an empty string rather than null.
        builder.AddAttribute(23, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            Vm.FromBusinessDate = e.Value?.ToString() ?? string.Empty;
        }));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "col gap-4");
        builder.AddMarkupContent(27, "<label for=\"al-to\" class=\"micro muted\">إلى</label>");
        builder.OpenElement(28, "input");
        builder.AddAttribute(29, "id", "al-to");
        builder.AddAttribute(30, "class", "ltr al-date");
        builder.AddAttribute(31, "value", Vm.ToBusinessDate);
        builder.AddAttribute(32, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            Vm.ToBusinessDate = e.Value?.ToString() ?? string.Empty;
        }));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "col gap-4");
        builder.AddMarkupContent(36, "<label for=\"al-action\" class=\"micro muted\">الحدث</label>");
        builder.OpenElement(37, "select");
        builder.AddAttribute(38, "id", "al-action");
        builder.AddAttribute(39, "class", "al-action");
        // The select is driven by the token of the current action. A change goes through
        // OnActionChanged, which maps the token back to one of the action objects.
        builder.AddAttribute(40, "value", Vm.SelectedAction.Token);
        builder.AddAttribute(41, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnActionChanged));
        // One option per available action, valued by its token and labelled with its LabelAr text.
        foreach (var choice in Vm.Actions)
        {
            builder.OpenElement(42, "option");
            builder.AddAttribute(43, "value", choice.Token);
            builder.AddContent(44, choice.LabelAr);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "col gap-4");
        builder.AddMarkupContent(48, "<label for=\"al-severity\" class=\"micro muted\">الخطورة</label>");
        builder.OpenElement(49, "select");
        builder.AddAttribute(50, "id", "al-severity");
        builder.AddAttribute(51, "class", "al-severity");
        builder.AddAttribute(52, "value", Vm.Severity);
        // Severity receives the chosen option's value as a raw string, such as Critical or
        // Warning, with a null value mapped to an empty string.
        builder.AddAttribute(53, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            Vm.Severity = e.Value?.ToString() ?? string.Empty;
        }));
        builder.OpenElement(54, "option");
        // The first option gets a valueless attribute, unlike the two token-valued options below
        // it.
        builder.AddAttribute(55, "value");
        builder.AddMarkupContent(56, "الكلّ");
        builder.CloseElement();
        builder.OpenElement(58, "option");
        builder.AddAttribute(59, "value", "Critical");
        builder.AddMarkupContent(60, "حرج فقط");
        builder.CloseElement();
        builder.OpenElement(62, "option");
        builder.AddAttribute(63, "value", "Warning");
        builder.AddMarkupContent(64, "تحذير فأعلى");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(65, "<span class=\"grow\"></span>");
        builder.OpenComponent<Btn>(66);
        builder.AddComponentParameter(67, "Text", "طبّق");
        // The filter handlers above only assign view-model properties; this button is the control
        // in this view that is wired to ApplyCommand.
        builder.AddComponentParameter(68, "Command", Vm.ApplyCommand);
        builder.AddComponentParameter(69, "Class", "al-apply");
        builder.AddComponentParameter(70, "tabindex", "-1");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<CareBanner>(72);
        builder.AddComponentParameter(73, "Text", Vm.ErrorMessageAr);
        builder.CloseComponent();

        // Grid.
        builder.OpenElement(75, "div");
        builder.AddAttribute(76, "class", "table-wrap al-grid");
        builder.OpenElement(77, "table");
        builder.AddAttribute(78, "class", "care-table");
        builder.AddMarkupContent(79,
            "<thead><tr><th style=\"width:150px\">الوقت</th>"
            + "<th style=\"width:170px\">الحدث</th>"
            + "<th style=\"width:80px\">الخطورة</th>"
            + "<th style=\"width:140px\">المستخدم</th>"
            + "<th style=\"width:160px\">الجهة</th>"
            + "<th style=\"width:120px\">الأثر المالي</th>"
            + "<th>الملاحظة</th>"
            + "<th style=\"width:90px\">الموضع</th></tr></thead>");
        builder.OpenElement(80, "tbody");
        // The rows are rebuilt from Lines on every render.
        foreach (var row in Vm.Lines)
        {
            builder.OpenElement(81, "tr");
            // Example: the clicked row gets "clickable selected" and every other row gets
            // "clickable ". An equal-looking row that is a different instance is not highlighted,
            // because the test is ReferenceEquals.
            builder.AddAttribute(82, "class", "clickable " + (ReferenceEquals(row, _selected) ? "selected" : null));
            builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                // The callback is created with this component as receiver, so the click is
                // dispatched through it and the new highlight shows when the component renders
                // again.
                _selected = row;
            }));
            // Keying by the row object lets the diff keep each tr paired with its row when Lines
            // is reordered or changed, instead of matching rows purely by position.
            builder.SetKey(row);

            builder.OpenElement(84, "td");
            builder.AddAttribute(85, "class", "nowrap");
            builder.OpenElement(86, "span");
            builder.AddAttribute(87, "class", "num ltr");
            builder.AddContent(88, row.WhenText);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(90, "td");
            // The class comes from the row's severity tone; see ActionClass.
            builder.AddAttribute(91, "class", ActionClass(row));
            builder.AddContent(92, row.ActionAr);
            builder.CloseElement();

            builder.OpenElement(94, "td");
            builder.AddContent(95, row.SeverityAr);
            builder.CloseElement();

            builder.OpenElement(97, "td");
            // A null class value leaves the attribute out, so only rows flagged UserUnknown get
            // al-unknown.
            builder.AddAttribute(98, "class", row.UserUnknown ? "al-unknown" : null);
            builder.AddContent(99, row.UserAr);
            builder.CloseElement();

            builder.OpenElement(101, "td");
            builder.OpenElement(102, "span");
            builder.AddAttribute(103, "class", "ltr");
            builder.AddContent(104, row.EntityAr);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(106, "td");
            builder.OpenElement(107, "span");
            builder.AddAttribute(108, "class", "num ltr");
            builder.AddContent(109, row.AmountText);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(111, "td");
            builder.OpenElement(112, "span");
            builder.AddAttribute(113, "class", "ltr");
            builder.AddContent(114, row.NoteAr);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(116, "td");
            builder.OpenElement(117, "span");
            builder.AddAttribute(118, "class", "num ltr");
            builder.AddContent(119, row.SeqText);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<CareStateBlock>(121);
        // The empty-state block is told to show whenever Lines is empty, and that includes the
        // first render, before LoadCommand has been run.
        builder.AddComponentParameter(122, "Visible", Vm.Lines.Count == 0);
        builder.AddComponentParameter(123, "Title", "لا أحداث");
        builder.AddComponentParameter(124, "Detail", "لم يُسجَّل حدثٌ يطابق هذا المدى، أو لم يقع شيءٌ يستحقّ التسجيل بعد. جرّب «كل الأحداث» ومدًى أوسع.");
        builder.CloseComponent();
        builder.CloseElement();

        // Paging.
        builder.OpenElement(126, "div");
        builder.AddAttribute(127, "class", "row");
        builder.OpenComponent<Btn>(128);
        builder.AddComponentParameter(129, "Text", "التالي");
        builder.AddComponentParameter(130, "Command", Vm.NextCommand);
        // Next is disabled when HasMore is false, and Previous when HasPrevious is false, so the
        // view model's flags alone decide which direction is available.
        builder.AddComponentParameter(131, "Disabled", !Vm.HasMore);
        builder.AddComponentParameter(132, "Class", "al-page");
        builder.AddComponentParameter(133, "tabindex", "-1");
        builder.CloseComponent();
        builder.OpenComponent<Btn>(135);
        builder.AddComponentParameter(136, "Text", "السابق");
        builder.AddComponentParameter(137, "Command", Vm.PreviousCommand);
        builder.AddComponentParameter(138, "Disabled", !Vm.HasPrevious);
        builder.AddComponentParameter(139, "Class", "al-page");
        builder.AddComponentParameter(140, "tabindex", "-1");
        builder.CloseComponent();
        builder.AddMarkupContent(141, "<span class=\"grow\"></span>");
        builder.OpenElement(142, "span");
        builder.AddAttribute(143, "class", "muted");
        builder.AddContent(144, Vm.FooterAr);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Loading runs once, after the first render, through the base class's Run helper. Later
        // renders never trigger it from here.
        if (firstRender)
        {
            await Run(Vm.LoadCommand);
        }
    }

    /// <summary>
    /// Maps SeverityTone to a CSS class: "Danger" gives "danger-text bold" and "Warn" gives
    /// "warn-text". Any other value, including null, falls to the default arm and gives null, which
    /// omits the class attribute.
    /// </summary>
    static string? ActionClass(AuditLogLine row) => row.SeverityTone switch
    {
        "Danger" => "danger-text bold",
        "Warn" => "warn-text",
        _ => null,
    };

    /// <summary>
    /// Looks up the chosen token among Actions. If tokens repeat, the first match wins. An unknown
    /// or empty token is ignored, and SelectedAction keeps its previous value.
    /// </summary>
    void OnActionChanged(ChangeEventArgs e)
    {
        var token = e.Value?.ToString() ?? string.Empty;
        var action = Vm.Actions.FirstOrDefault(a => a.Token == token);
        if (action is not null)
        {
            Vm.SelectedAction = action;
        }
    }
}
