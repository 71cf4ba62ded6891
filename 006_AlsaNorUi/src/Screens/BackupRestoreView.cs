/*
 * Renders the backup-and-restore screen and switches on Session.IsWeb: the web branch shows only a
 * heading and a note, while the other branch builds the full tool. In the full tool the view model
 * supplies the backup list, the selection, the messages and the Load, Restore and WriteDiagnostics
 * commands; the view only binds inputs and clicks to them. The confirmation text typed here is
 * written to ConfirmationText, and the restore button follows CanRestore. The diagnostics folder
 * path is the only state kept in this view, and it is handed to the diagnostics command as its
 * parameter on each render.
 */
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components;
using AlsaNor.Desktop.Controls;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;
using AlsaNor.Ui.Screens.People;

namespace AlsaNor.Ui.Screens;

/// <summary>
/// F-21, the browser host. The data-loss weight is in <see cref="BackupRestoreViewModel"/>:
/// the phrase check and the restore itself.
/// On the web this screen only explains — every action on it touches the pharmacy machine's
/// storage, and a button that reports success while removing nothing is exactly what a
/// cashier would trust. The diagnostics folder is the one thing this host supplies; the
/// pharmacy chooses it here, typing or pasting an absolute path.
/// </summary>
public class BackupRestoreView : VmView<BackupRestoreViewModel>
{
    /// <summary>
    /// Folder typed for the diagnostics bundle. It starts empty and lives only as long as this
    /// component instance.
    /// </summary>
    string _diagnosticsPath = string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "screen backup");

        // The two branches use distinct sequence numbers, so if IsWeb changed between renders, the
        // diff would replace one subtree with the other rather than patch it.
        if (Session.IsWeb)
        {
            builder.AddMarkupContent(2, "<h1 class=\"h-screen\">النسخ الاحتياطي والاسترجاع</h1>");
            builder.AddMarkupContent(3, "<p class=\"muted\">النسخ الاحتياطي يُدار من جهاز الصيدلية.</p>");
        }
        else
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "col f-mid");
            builder.AddMarkupContent(6, "<h1 class=\"h-screen\">النسخ الاحتياطي والاسترجاع</h1>");

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "f-infobox");
            builder.AddContent(9, "هذه الاستعادة تُعيد قاعدة البيانات كاملة من نسخة أخذها هذا الجهاز: كل شيء كما كان لحظة النسخة، ولا شيء ممّا جرى بعدها. أمّا «استعادة من السحابة» فهي لجهاز بديل بلا نسخة احتياطية: يُربط بالسحابة من شاشة المزامنة فتعود إليه بيانات الصيدلية كما تحفظها السحابة — المبيعات والمدفوعات والورديّات والزبائن معها.");
            builder.CloseElement();

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "f-warnbox f-warnink");
            builder.AddContent(13, "النسخ الاحتياطية غير مشفّرة. من يحمل الفلاشة يقرأ كل شيء فيها. التشفير ينتظر مفتاحًا يُصدر من السحابة — ونسخة غير مشفّرة أفضل من لا نسخة.");
            builder.CloseElement();

            // Available backups.
            builder.AddMarkupContent(15, "<h2 class=\"h-section mt-16\">النسخ المتوفّرة</h2>");
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "table-wrap f-fixed-220");
            builder.OpenElement(18, "table");
            builder.AddAttribute(19, "class", "care-table");
            builder.AddMarkupContent(20,
                "<thead><tr><th style=\"width:180px\">التاريخ (UTC)</th>"
                + "<th style=\"width:100px\">الحجم</th>"
                + "<th>المكان</th></tr></thead>");
            builder.OpenElement(21, "tbody");
            // One clickable row per backup; clicking a row only sets Vm.Selected.
            foreach (var row in Vm.Backups)
            {
                builder.OpenElement(22, "tr");
                // Uses static object.Equals, which is true when both references are the same or
                // when the row type's Equals says so. Example: the selected row gets "clickable
                // selected" and every other row gets "clickable ".
                builder.AddAttribute(23, "class", "clickable " + (Equals(row, Vm.Selected) ? "selected" : null));
                builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    Vm.Selected = row;
                }));
                // Keyed by the backup row, so the diff follows rows by identity rather than
                // position when the list reloads.
                builder.SetKey(row);

                builder.OpenElement(25, "td");
                builder.OpenElement(26, "span");
                builder.AddAttribute(27, "class", "f-ltr");
                builder.AddContent(28, row.WhenAr);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(30, "td");
                builder.AddAttribute(31, "class", "num");
                builder.AddContent(32, row.SizeAr);
                builder.CloseElement();

                builder.OpenElement(34, "td");
                builder.OpenElement(35, "span");
                builder.AddAttribute(36, "class", "f-ltr");
                builder.AddContent(37, row.WhereAr);
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenComponent<CareStateBlock>(39);
            // Shown when Backups is empty; it sits inside the table wrapper, under the empty
            // table.
            builder.AddComponentParameter(40, "Visible", Vm.Backups.Count == 0);
            builder.AddComponentParameter(41, "Title", "لا نسخةَ احتياطيّةً على هذا الجهاز");
            builder.AddComponentParameter(42, "Detail", "تُؤخذ النسخُ تلقائيًّا ولا تُؤخذ ودرجُ النقد مفتوح. يظهر هنا وقتُ كلّ نسخةٍ وحجمُها ومكانُها.");
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "row end");
            builder.OpenComponent<Btn>(46);
            builder.AddComponentParameter(47, "Text", "تحديث القائمة");
            // Refresh reruns LoadCommand. This view defines no lifecycle hook that runs the
            // command on its own.
            builder.AddComponentParameter(48, "Command", Vm.LoadCommand);
            builder.AddComponentParameter(49, "Class", "f-btn-160");
            builder.CloseComponent();
            builder.CloseElement();

            // The details text appears only when DetailsAr is non-empty.
            if (!string.IsNullOrEmpty(Vm.DetailsAr))
            {
                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "muted f-pre");
                builder.AddContent(52, Vm.DetailsAr);
                builder.CloseElement();
            }

            builder.OpenComponent<CareBanner>(53);
            builder.AddComponentParameter(54, "Text", Vm.WarningAr);
            // WarningAr is handed to the banner on every render, always with the error tone.
            builder.AddComponentParameter(55, "Tone", BannerTone.Error);
            builder.CloseComponent();

            // Restore, behind the typed confirmation phrase.
            builder.AddMarkupContent(57, "<label class=\"mt-8\" for=\"bk-confirm\">للتأكيد، اكتب كلمة «استعادة» في الصندوق:</label>");
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "row end");
            builder.OpenElement(60, "input");
            builder.AddAttribute(61, "id", "bk-confirm");
            builder.AddAttribute(62, "class", "compact f-w220");
            // Turning autocomplete off stops the browser from offering earlier entries for the
            // phrase field.
            builder.AddAttribute(63, "autocomplete", "off");
            builder.AddAttribute(64, "value", Vm.ConfirmationText);
            builder.AddAttribute(65, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                // Every keystroke updates ConfirmationText, so CanRestore is read again on the
                // next render.
                Vm.ConfirmationText = Text(e);
            }));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "row end");
            builder.OpenComponent<Btn>(69);
            builder.AddComponentParameter(70, "Text", "استرجع الآن");
            builder.AddComponentParameter(71, "Command", Vm.RestoreCommand);
            // The button's disabled state follows CanRestore directly, with nothing added in this
            // view.
            builder.AddComponentParameter(72, "Disabled", !Vm.CanRestore);
            builder.AddComponentParameter(73, "Class", "f-btn-200");
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenComponent<WarnLine>(75);
            builder.AddComponentParameter(76, "Text", Vm.MessageAr);
            builder.CloseComponent();

            // Diagnostics bundle.
            builder.AddMarkupContent(77, "<hr class=\"f-rule\">");
            builder.AddMarkupContent(78, "<h2 class=\"h-section\">حزمة التشخيص</h2>");
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "sunken f-pre");
            builder.AddContent(81, "الحزمة تحتوي: إصدار المخطّط وسجلّ الترحيل، فحوص السلامة، حالة بوّابة المزامنة، أعداد الصفوف، وملفّات السجلّ. ولا تحتوي: أرقامًا سرّية ولا بصماتها، ولا أسماء زبائن ولا هواتفهم، ولا وصفات، ولا قاعدة البيانات نفسها.");
            builder.CloseElement();

            builder.AddMarkupContent(83, "<label class=\"f-label\" for=\"bk-diag\">مجلّد الحفظ (فلاشة مثلًا)</label>");
            builder.OpenElement(84, "input");
            builder.AddAttribute(85, "id", "bk-diag");
            builder.AddAttribute(86, "class", "compact ltr");
            builder.AddAttribute(87, "value", _diagnosticsPath);
            builder.AddAttribute(88, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                // The path is kept in the component field, not in the view model.
                _diagnosticsPath = Text(e);
            }));
            builder.CloseElement();

            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "row end");
            builder.OpenComponent<Btn>(92);
            builder.AddComponentParameter(93, "Text", "أنشئ حزمة التشخيص");
            builder.AddComponentParameter(94, "Command", Vm.WriteDiagnosticsCommand);
            // The current path is passed as the command parameter on each render, so the button
            // carries the latest typed text. With nothing typed, it passes an empty string.
            builder.AddComponentParameter(95, "Parameter", _diagnosticsPath);
            builder.AddComponentParameter(96, "Class", "f-btn-220");
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Shared input reader: a null event value becomes an empty string.
    /// </summary>
    static string Text(ChangeEventArgs e) => e.Value?.ToString() ?? string.Empty;
}
