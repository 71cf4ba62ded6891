/*
 * Renders a read-only screen listing each document type's numbering counter: a refresh button, an
 * error banner, a summary beside a notice against editing counters, a five-column table and an
 * empty-state block. All data comes from the view model: the view reads Vm.Rows, Vm.SummaryAr and
 * Vm.ErrorMessageAr, and hands the same Vm.LoadCommand to the refresh button and to the
 * first-render load. The only local state is the clicked row, which is used just to highlight it.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using AlsaNor.Desktop.Controls;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Screens;

/// <summary>
/// تسلسل المستندات: عدّاد كل نوع مستند ورقمه التالي.
/// </summary>
public class DocumentNumberingView : VmView<DocumentNumberingViewModel>
{
    /// <summary>
    /// Row last clicked, compared by reference in the render loop. It starts null, so no row is
    /// highlighted until a click, and nothing in this view clears it when the rows reload.
    /// </summary>
    private DocumentNumberingLine? _selected;

    /// <summary>
    /// Sequence numbers are fixed literals so the framework can diff one render against the next.
    /// Rows in the loop reuse the same numbers and are told apart by their keys instead.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col dn");

        // رأس الشاشة
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "row");
        builder.OpenComponent<Btn>(4);
        builder.AddComponentParameter(5, "Text", "تحديث");
        builder.AddComponentParameter(6, "Command", Vm.LoadCommand);
        builder.AddComponentParameter(7, "Class", "dn-refresh");
        builder.AddComponentParameter(8, "tabindex", "-1");
        builder.CloseComponent();
        builder.AddMarkupContent(9, "\r\n        <span class=\"grow\"></span>\r\n        ");
        builder.AddMarkupContent(10, "<h2 class=\"h-screen\">تسلسل المستندات</h2>");
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n\r\n    ");

        // The error text goes to the banner on every render, so a message set while loading
        // appears on the next render.
        builder.OpenComponent<CareBanner>(12);
        builder.AddComponentParameter(13, "Tone", BannerTone.Error);
        builder.AddComponentParameter(14, "Text", Vm.ErrorMessageAr);
        builder.CloseComponent();
        builder.AddMarkupContent(15, "\r\n\r\n    ");

        // الملخّص والتنبيه
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "row top");
        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "muted nowrap");
        builder.AddContent(20, Vm.SummaryAr);
        builder.CloseElement();
        builder.AddMarkupContent(21, "\r\n        ");
        builder.OpenElement(22, "span");
        builder.AddAttribute(23, "class", "micro muted dn-notice");
        builder.AddContent(24, "لا تُعدَّل العدّادات من هنا: خفضُ عدّادٍ يعيد إصدار أرقامٍ مطبوعةٍ سلفًا، ورفعُه يترك فجوة. الرقم الخاطئ يُصحَّح بمرتجعٍ لا بعدّاد.");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(25, "\r\n\r\n    ");

        // جدول العدّادات
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "table-wrap dn-grid");
        builder.OpenElement(28, "table");
        builder.AddAttribute(29, "class", "care-table");
        builder.AddMarkupContent(30, "<thead><tr><th>المستند</th>\r\n                    <th style=\"width:120px\">الفترة</th>\r\n                    <th style=\"width:150px\">آخر رقم صدر</th>\r\n                    <th style=\"width:230px\">التالي</th>\r\n                    <th style=\"width:160px\">آخر حركة</th></tr></thead>\r\n            ");
        builder.OpenElement(31, "tbody");
        foreach (var row in Vm.Rows)
        {
            builder.OpenElement(32, "tr");
            // Selection is by object identity, not by value. If a reload yields new row objects,
            // the stored row matches none of them and the highlight disappears.
            builder.AddAttribute(33, "class", "clickable " + (ReferenceEquals(row, _selected) ? "selected" : null));
            // Each row's handler captures its own row and records it as selected. The callback is
            // bound to this view as receiver, and the highlight shows when the view renders again.
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _selected = row; }));
            // Keys rows by instance so the diff matches each row across renders even when their
            // order changes, instead of matching by loop position.
            builder.SetKey(row);

            builder.OpenElement(35, "td");
            builder.AddAttribute(36, "class", "ellipsis");
            builder.AddContent(37, row.NameAr);
            builder.CloseElement();
            builder.AddMarkupContent(38, "\r\n                        ");

            builder.OpenElement(39, "td");
            builder.OpenElement(40, "span");
            // A null attribute value is not rendered, so only periodic counters get the numeric
            // left-to-right classes; other period text keeps the surrounding direction.
            builder.AddAttribute(41, "class", row.IsPeriodic ? "num ltr" : null);
            builder.AddContent(42, row.PeriodAr);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(43, "\r\n                        ");

            builder.OpenElement(44, "td");
            builder.OpenElement(45, "span");
            builder.AddAttribute(46, "class", "num ltr");
            builder.AddContent(47, row.LastNumberText);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(48, "\r\n                        ");

            builder.OpenElement(49, "td");
            builder.AddAttribute(50, "class", "bold dn-next ellipsis");
            builder.OpenElement(51, "span");
            builder.AddAttribute(52, "class", "num ltr");
            builder.AddContent(53, row.NextNumberText);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(54, "\r\n                        ");

            builder.OpenElement(55, "td");
            builder.AddAttribute(56, "class", "nowrap");
            builder.OpenElement(57, "span");
            builder.AddAttribute(58, "class", "num ltr");
            builder.AddContent(59, row.LastMovedText);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(60, "\r\n        ");

        builder.OpenComponent<CareStateBlock>(61);
        // The empty-table block shows only when there are no rows; the table and its header still
        // render above it.
        builder.AddComponentParameter(62, "Visible", Vm.Rows.Count == 0);
        builder.AddComponentParameter(63, "Title", "لا عدّادات بعد");
        builder.AddComponentParameter(64, "Detail", "يبدأ العدّاد أوّلَ مرّةٍ يُصدر فيها البرنامج مستندًا من نوعه — أوّلُ بيعةٍ تُنشئ عدّادَ فواتير البيع.");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Loading waits until after the first render, so the screen first appears with whatever
        // the view model already holds. After that, only the refresh button loads again.
        if (firstRender) await Run(Vm.LoadCommand);
    }
}
