/*
 * Renders the support screen as two tabs driven by SupportViewModel.SelectedIndex. Index 1 shows
 * FeedbackView bound to Vm.Feedback, and any other value shows the ticket pane. The ticket pane
 * writes subject and body text to the view model on each keystroke. It lists Vm.Lines in a table
 * whose row clicks set Vm.SelectedLine, and wires buttons to the raise, load, start and close
 * commands. Row selection is kept on the view model, not in this view, and none of the buttons
 * here pass a parameter.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Windows.Input;
using AlsaNor.Desktop.Controls;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;
using AlsaNor.Ui.Screens.People;

namespace AlsaNor.Ui.Screens;

public class SupportView : VmView<SupportViewModel>
{
    /// <summary>
    /// Tab keys are the strings "0" and "1", matching what ActiveTab produces and what OnTabChanged
    /// accepts.
    /// </summary>
    private static readonly IReadOnlyList<(string Key, string Label)> Tabs =
        [("0", "تذاكر الدعم"), ("1", "ملاحظة داخلية")];

    /// <summary>
    /// Any SelectedIndex other than 1 shows as tab "0", so the strip always highlights one of the
    /// two tabs. This agrees with the else branch, which renders the ticket pane for every value
    /// but 1.
    /// </summary>
    private string ActiveTab => Vm.SelectedIndex == 1 ? "1" : "0";

    /// <summary>
    /// Any key other than "1" maps to index 0, so an unexpected key falls back to the ticket pane.
    /// </summary>
    private void OnTabChanged(string key) => Vm.SelectedIndex = key == "1" ? 1 : 0;

    /// <summary>
    /// Maps a null event value to an empty string before it is written to the view model.
    /// </summary>
    private static string Text(ChangeEventArgs e) => e.Value?.ToString() ?? string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "screen support");

        // Bound both ways: Active reads SelectedIndex through ActiveTab, and ActiveChanged writes
        // the choice back through OnTabChanged.
        builder.OpenComponent<TabStrip>(2);
        builder.AddComponentParameter(3, "Tabs", Tabs);
        builder.AddComponentParameter(4, "Active", ActiveTab);
        builder.AddComponentParameter(5, "ActiveChanged", EventCallback.Factory.Create<string>(this, OnTabChanged));
        builder.CloseComponent();

        // Re-evaluated on every render. Switching tabs removes the other pane's elements entirely,
        // while the text already written to the view model is kept and shown again on return.
        if (Vm.SelectedIndex == 1)
        {
            builder.OpenComponent<FeedbackView>(6);
            builder.AddComponentParameter(7, "Model", Vm.Feedback);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "col f-pane");

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "col");
            builder.AddMarkupContent(12, "<h1 class=\"h-screen\">الدعم — التذاكر</h1>\r\n                ");
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "f-dangerbox");
            builder.AddContent(15, "لا يوجد إرسال: التذكرة تُحفظ على هذا الجهاز فقط ولا تصل إلى أي فريق دعم. قناة الدعم غير مبنية في هذا الإصدار، ولا توجد محادثة ولا ردود.");
            builder.CloseElement();
            builder.AddMarkupContent(16, "\r\n                ");
            builder.OpenElement(17, "p");
            builder.AddAttribute(18, "class", "muted f-note");
            builder.AddContent(19, "الحالات الثلاث تحرّكها الصيدلية بنفسها: «مفتوح» عند التسجيل، «قيد المعالجة» عندما يتابعها أحدكم، «مغلق» عندما تنتهي. الإغلاق نهائي — المشكلة التي تتكرّر تُسجَّل بتذكرة جديدة.");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(20, "\r\n\r\n            ");

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "col");
            builder.AddMarkupContent(23, "<label class=\"f-label\" for=\"sup-subject\">الموضوع</label>\r\n                ");
            builder.OpenElement(24, "input");
            builder.AddAttribute(25, "id", "sup-subject");
            builder.AddAttribute(26, "value", Vm.SubjectText);
            // Copies the subject into the view model on every keystroke, so the raise command sees
            // the latest text without waiting for a change event.
            builder.AddAttribute(27, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { Vm.SubjectText = Text(e); }));
            builder.CloseElement();
            builder.AddMarkupContent(28, "\r\n                ");
            builder.AddMarkupContent(29, "<label class=\"f-label\" for=\"sup-body\">الشرح</label>\r\n                ");
            builder.OpenElement(30, "textarea");
            builder.AddAttribute(31, "id", "sup-body");
            builder.AddAttribute(32, "value", Vm.BodyText);
            builder.AddAttribute(33, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { Vm.BodyText = Text(e); }));
            builder.CloseElement();
            builder.AddMarkupContent(34, "\r\n                ");

            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "row end");
            builder.OpenComponent<Btn>(37);
            builder.AddComponentParameter(38, "Text", "تسجيل التذكرة");
            builder.AddComponentParameter(39, "Command", (ICommand)Vm.RaiseCommand);
            builder.AddComponentParameter(40, "Class", "f-btn-170");
            builder.CloseComponent();
            builder.AddMarkupContent(41, "\r\n                    ");
            builder.OpenComponent<Btn>(42);
            builder.AddComponentParameter(43, "Text", "تحديث");
            builder.AddComponentParameter(44, "Command", (ICommand)Vm.LoadCommand);
            builder.AddComponentParameter(45, "Class", "f-btn-110");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(46, "\r\n\r\n            ");

            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "muted");
            // Rendered even when SummaryAr is empty, leaving an empty muted div in place.
            builder.AddContent(49, Vm.SummaryAr);
            builder.CloseElement();
            builder.AddMarkupContent(50, "\r\n            ");

            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "table-wrap f-list");
            builder.OpenElement(53, "table");
            builder.AddAttribute(54, "class", "care-table");
            builder.AddMarkupContent(55, "<thead><tr><th style=\"width:120px\">الحالة</th>\r\n                            <th style=\"width:150px\">التاريخ</th>\r\n                            <th style=\"width:240px\">الموضوع</th>\r\n                            <th>الشرح</th>\r\n                            <th style=\"width:120px\">من</th>\r\n                            <th style=\"width:200px\">أُغلقت</th></tr></thead>\r\n                    ");
            builder.OpenElement(56, "tbody");
            foreach (var line in Vm.Lines)
            {
                builder.OpenElement(57, "tr");
                // Highlights the row whose line is the same object as Vm.SelectedLine. An equal
                // but different object is not highlighted.
                builder.AddAttribute(58, "class", "clickable " + (ReferenceEquals(line, Vm.SelectedLine) ? "selected" : null));
                // The click sets the selection on the view model itself; the start and close
                // buttons below receive no parameter.
                builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Vm.SelectedLine = line; }));
                // Keys rows by line object, so a reloaded or reordered list keeps each row's
                // element tied to its own ticket.
                builder.SetKey(line);

                builder.OpenElement(60, "td");
                builder.OpenComponent<CareBadge>(61);
                builder.AddComponentParameter(62, "Text", line.StatusAr);
                // StatusTone is converted to BadgeTone with an explicit cast, so its underlying
                // value must correspond to a BadgeTone member for the badge to show the intended
                // tone.
                builder.AddComponentParameter(63, "Tone", (BadgeTone)line.StatusTone);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(64, "\r\n                                ");

                builder.OpenElement(65, "td");
                builder.OpenElement(66, "span");
                // Dates sit in a left-to-right span so their digits and separators keep their
                // order inside the right-to-left layout.
                builder.AddAttribute(67, "class", "f-ltr");
                builder.AddContent(68, line.WhenAr);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(69, "\r\n                                ");

                builder.OpenElement(70, "td");
                builder.AddContent(71, line.Subject);
                builder.CloseElement();
                builder.AddMarkupContent(72, "\r\n                                ");

                builder.OpenElement(73, "td");
                builder.AddAttribute(74, "class", "f-wrap");
                builder.AddContent(75, line.Body);
                builder.CloseElement();
                builder.AddMarkupContent(76, "\r\n                                ");

                builder.OpenElement(77, "td");
                builder.AddContent(78, line.RaisedByUsername);
                builder.CloseElement();
                builder.AddMarkupContent(79, "\r\n                                ");

                builder.OpenElement(80, "td");
                builder.OpenElement(81, "span");
                builder.AddAttribute(82, "class", "f-ltr");
                builder.AddContent(83, line.ClosedAr);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(84, "\r\n                ");

            // Shown only when the list is empty; the table header still renders above it.
            builder.OpenComponent<CareStateBlock>(85);
            builder.AddComponentParameter(86, "Visible", Vm.Lines.Count == 0);
            builder.AddComponentParameter(87, "Title", "لا طلبَ دعمٍ مفتوح");
            builder.AddComponentParameter(88, "Detail", "اكتب ما تعطّل، ويصل معه إصدارُ التطبيق. يبقى الطلبُ هنا حتّى يُغلَق بتاريخ إغلاقه.");
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(89, "\r\n            ");

            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "row");
            builder.OpenComponent<Btn>(92);
            builder.AddComponentParameter(93, "Text", "قيد المعالجة");
            builder.AddComponentParameter(94, "Command", (ICommand)Vm.StartSelectedCommand);
            builder.AddComponentParameter(95, "Class", "f-btn-compact f-btn-150");
            builder.CloseComponent();
            builder.AddMarkupContent(96, "\r\n                ");
            builder.OpenComponent<Btn>(97);
            builder.AddComponentParameter(98, "Text", "إغلاق التذكرة");
            builder.AddComponentParameter(99, "Command", (ICommand)Vm.CloseSelectedCommand);
            builder.AddComponentParameter(100, "Class", "f-btn-compact f-btn-150");
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(101, "\r\n\r\n            ");

            // The banner is always emitted with ErrorMessageAr as is; whether it hides on empty
            // text is up to CareBanner.
            builder.OpenComponent<CareBanner>(102);
            builder.AddComponentParameter(103, "Text", Vm.ErrorMessageAr);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
