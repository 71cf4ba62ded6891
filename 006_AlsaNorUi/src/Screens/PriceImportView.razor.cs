/*
 * Builds a Blazor screen for a price-import view model. The screen has four parts: a catalogue
 * search table, a price-list import with a preview grid, a fixed-margin price suggestion, and a
 * footer to pull items into stock and confirm the import. The render tree is built by hand. Every
 * text input writes back to the view model on each keystroke, and every button is bound to one of
 * the view model's commands. In a web session the chosen file is copied into its own temporary
 * folder, and its path is handed to the session's BrowserImportSource before the preview command
 * runs. The folder is then deleted and the file input is reset; outside the web, a plain button
 * runs the preview command directly.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;
using AlsaNor.Ui.Web;

namespace AlsaNor.Ui.Screens;

/// <summary>
/// Binds to PriceImportViewModel through VmView, which provides Vm, Session and the Can and Run
/// helpers used below.
/// </summary>
public class PriceImportView : VmView<PriceImportViewModel>
{
    /// <summary>حدّ الملف: ٢٥ م.ب.</summary>
    private const long MaxUploadBytes = 25L * 1024 * 1024;

    /// <summary>
    /// Used as the render key of the InputFile component. Incrementing it after every upload makes
    /// Blazor discard and recreate the component, which clears the chosen file so that picking the
    /// same file again fires OnChange again.
    /// </summary>
    private int _fileKey;

    /// <summary>
    /// The sequence numbers are fixed per source position, not running counters. Inside the loops
    /// the same numbers repeat on every iteration, and the diff relies on SetKey to tell those rows
    /// apart. A new element needs its own number in increasing order, and existing numbers must not
    /// be shifted around.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-import");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-import-top");
        builder.AddMarkupContent(4, "<h1 class=\"h-screen\">الاستيراد وذكاء الأسعار</h1>");
        // The warning and its load button appear only while the catalogue is empty. The button is
        // disabled while the view model reports it is busy, so the load cannot be started twice.
        if (Vm.IsCatalogueEmpty)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "d-notice d-notice-warn mt-8");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "bold");
            builder.AddContent(9, "الكتالوج الدوائي المدمّج فارغ: قوائم الأدوية مرفقةٌ مع البرنامج ولم تُحمَّل بعد. اضغط «حمِّل القوائم المرفقة» مرّةً واحدة. التحميل يملأ البحث فقط — لا يُنشئ صنفًا في المخزون ولا يضع سعرًا.");
            builder.CloseElement();
            builder.AddMarkupContent(10, "\r\n                ");
            builder.OpenComponent<Btn>(11);
            builder.AddComponentParameter(12, "Text", "حمِّل القوائم المرفقة");
            builder.AddComponentParameter(13, "Class", "d-w200 d-end mt-16");
            builder.AddComponentParameter(14, "Command", Vm.LoadBundledCatalogueCommand);
            builder.AddComponentParameter(15, "Disabled", Vm.IsBusy);
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(16, "\r\n\r\n    ");

        builder.OpenElement(17, "section");
        builder.AddAttribute(18, "class", "d-import-catalogue");
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "row wrap mb-8");
        builder.AddMarkupContent(21, "<span class=\"bold\">الكتالوج الدوائي</span>\r\n            ");
        builder.OpenElement(22, "input");
        builder.AddAttribute(23, "class", "compact d-w260 d-ms-12");
        builder.AddAttribute(24, "value", Vm.CatalogueQuery);
        // The value attribute is read from CatalogueQuery and oninput writes it back, so the box
        // and the view model stay in step. The search itself runs only through the search button's
        // command.
        builder.AddAttribute(25, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.CatalogueQuery = Text(e)));
        builder.AddAttribute(26, "aria-label", "ابحث في الكتالوج");
        builder.CloseElement();
        builder.AddMarkupContent(27, "\r\n            ");
        builder.OpenComponent<Btn>(28);
        builder.AddComponentParameter(29, "Text", "ابحث");
        builder.AddComponentParameter(30, "Class", "compact d-w90");
        builder.AddComponentParameter(31, "Command", Vm.SearchCatalogueCommand);
        builder.CloseComponent();
        builder.AddMarkupContent(32, "\r\n            ");
        builder.OpenElement(33, "span");
        builder.AddAttribute(34, "class", "d-ms-16");
        builder.AddContent(35, Vm.CatalogueSummaryAr);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(36, "\r\n        ");
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "table-wrap d-import-grid");
        builder.OpenElement(39, "table");
        builder.AddAttribute(40, "class", "care-table");
        builder.AddMarkupContent(41, "<thead><tr><th style=\"min-width:200px\">الاسم</th>\r\n                        <th style=\"min-width:180px\">الاسم العلمي</th>\r\n                        <th style=\"min-width:150px\">الشركة</th>\r\n                        <th style=\"min-width:110px\">الشكل</th>\r\n                        <th style=\"min-width:100px\">التركيز</th>\r\n                        <th style=\"min-width:80px\">الحالة</th></tr></thead>\r\n                ");
        builder.OpenElement(42, "tbody");
        // Each result row is drawn from CatalogueResults in list order. It is marked selected only
        // when it is the same instance as SelectedCatalogueRow, because ReferenceEquals compares
        // identity: an equal but different object is not highlighted. When the row is not selected
        // the class is just "clickable ".
        foreach (CatalogueRow row in Vm.CatalogueResults)
        {
            builder.OpenElement(43, "tr");
            builder.AddAttribute(44, "class", "clickable " + (ReferenceEquals(row, Vm.SelectedCatalogueRow) ? "selected" : null));
            // The lambda captures this iteration's own row variable, so a click selects exactly
            // the row that was clicked and not the last one in the loop.
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Vm.SelectedCatalogueRow = row));
            // Rows are keyed by instance, so rows that survive a new search keep their DOM
            // elements instead of being matched by position.
            builder.SetKey(row);
            builder.OpenElement(46, "td");
            builder.AddContent(47, row.NameAr);
            builder.CloseElement();
            builder.AddMarkupContent(48, "\r\n                            ");
            builder.OpenElement(49, "td");
            builder.AddContent(50, row.ScientificAr);
            builder.CloseElement();
            builder.AddMarkupContent(51, "\r\n                            ");
            builder.OpenElement(52, "td");
            builder.AddContent(53, row.CompanyAr);
            builder.CloseElement();
            builder.AddMarkupContent(54, "\r\n                            ");
            builder.OpenElement(55, "td");
            builder.AddContent(56, row.FormAr);
            builder.CloseElement();
            builder.AddMarkupContent(57, "\r\n                            ");
            builder.OpenElement(58, "td");
            builder.AddContent(59, row.StrengthAr);
            builder.CloseElement();
            builder.AddMarkupContent(60, "\r\n                            ");
            builder.OpenElement(61, "td");
            builder.OpenComponent<CareBadge>(62);
            builder.AddComponentParameter(63, "Text", row.StateAr);
            builder.AddComponentParameter(64, "Tone", row.StateTone);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(65, "\r\n            ");
        builder.OpenComponent<CareStateBlock>(66);
        // The empty-state block shows whenever CatalogueResults has zero rows, which includes the
        // moment before any search has run.
        builder.AddComponentParameter(67, "Visible", Vm.CatalogueResults.Count == 0);
        builder.AddComponentParameter(68, "Title", "لا صنفَ في الفهرس بهذا الاسم");
        builder.AddComponentParameter(69, "Detail", "الفهرسُ مرجعُ الأسماء والشركات والأشكال. اكتب جزءًا من الاسم التجاريّ أو العلميّ.");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(70, "\r\n\r\n    ");

        builder.OpenElement(71, "section");
        builder.AddAttribute(72, "class", "d-import-prices");
        builder.OpenElement(73, "div");
        builder.AddAttribute(74, "class", "mb-8");
        builder.AddMarkupContent(75, "<div class=\"bold\">استيراد قائمة أسعار</div>\r\n            ");
        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "d-notice d-notice-info d-mt-6");
        builder.OpenElement(78, "div");
        builder.AddContent(79, "الاستيراد يحدّث الأسعار فقط. الكميات لا تتغيّر من قائمة أسعار: الداخل للمخزون يمرّ بوصل استلام، والتصحيح يمرّ بجلسة جرد (ت-٥) — كلاهما يكتب حركة مخزون تفسّر الرقم.");
        builder.CloseElement();
        builder.AddMarkupContent(80, "\r\n                ");
        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "mt-8");
        builder.AddContent(83, "الأسطر «الجديدة» تُنشئ بطاقاتِ بذرة: قطعة × ١، بلا اسمٍ علميّ ولا شركةٍ ولا باركود ولا شكلٍ دوائيّ — قائمةُ الأسعار لا تعرف هذه، واختراعُها أسوأ. أكمِلها من «المخزون ← بطاقة الصنف».");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(84, "\r\n            ");
        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "class", "row wrap d-mt-10");
        builder.AddMarkupContent(87, "<label for=\"pi-source\">المذخر</label>\r\n                ");
        builder.OpenElement(88, "input");
        builder.AddAttribute(89, "id", "pi-source");
        builder.AddAttribute(90, "class", "compact d-w160");
        builder.AddAttribute(91, "value", Vm.SourceLabel);
        builder.AddAttribute(92, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.SourceLabel = Text(e)));
        builder.CloseElement();
        // Web sessions need a browser file picker, so they get an InputFile. Other sessions use a
        // command button instead.
        if (Session.IsWeb)
        {
            // Evaluated once per render. The same flag greys out the label and disables the
            // InputFile, so the picker cannot open while the preview command is not allowed.
            bool canPreview = Can(Vm.PreviewImportCommand, null);
            builder.OpenElement(93, "label");
            builder.AddAttribute(94, "class", "btn btn-default compact d-w200 d-ms-12 d-file-btn " + (canPreview ? null : "d-disabled"));
            // The InputFile sits inside the label, so clicking anywhere on the styled label opens
            // the browser's file dialog.
            builder.OpenComponent<InputFile>(95);
            // Choosing a file calls OnFileChosen, which uploads the file and then runs the preview
            // command itself.
            builder.AddComponentParameter(96, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnFileChosen));
            // Restricts the browser dialog to these extensions only; the file content is not
            // checked here.
            builder.AddComponentParameter(97, "accept", ".xlsx,.csv,.txt,.tsv");
            builder.AddComponentParameter(98, "class", "d-file-input");
            builder.AddComponentParameter(99, "disabled", !canPreview);
            // When _fileKey changes, this component is replaced on the next render.
            builder.SetKey(_fileKey);
            builder.CloseComponent();
            builder.AddMarkupContent(100, "\r\n                        ");
            builder.AddMarkupContent(101, "<span>اختر ملفًا واعرض المعاينة</span>");
            builder.CloseElement();
        }
        else
        {
            // Outside the web, the preview command is bound as-is and no file path is offered from
            // this class.
            builder.OpenComponent<Btn>(102);
            builder.AddComponentParameter(103, "Text", "اختر ملفًا واعرض المعاينة");
            builder.AddComponentParameter(104, "Class", "compact d-w200 d-ms-12");
            builder.AddComponentParameter(105, "Command", Vm.PreviewImportCommand);
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.AddMarkupContent(106, "\r\n            ");
        builder.OpenElement(107, "div");
        builder.AddAttribute(108, "class", "row wrap d-mt-10");
        builder.AddMarkupContent(109, "<label for=\"pi-margin\">أو اقترح من هامش ثابت (٪)</label>\r\n                ");
        builder.OpenElement(110, "input");
        builder.AddAttribute(111, "id", "pi-margin");
        builder.AddAttribute(112, "class", "compact ltr d-w80");
        builder.AddAttribute(113, "inputmode", "decimal");
        builder.AddAttribute(114, "value", Vm.MarginPercentText);
        // The margin box keeps its raw text in MarginPercentText; turning it into a number is left
        // to PlanMarginCommand.
        builder.AddAttribute(115, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.MarginPercentText = Text(e)));
        builder.CloseElement();
        builder.AddMarkupContent(116, "\r\n                ");
        builder.OpenComponent<Btn>(117);
        builder.AddComponentParameter(118, "Text", "اعرض اقتراح الهامش");
        builder.AddComponentParameter(119, "Class", "compact d-w180 d-ms-12");
        builder.AddComponentParameter(120, "Command", Vm.PlanMarginCommand);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(121, "\r\n            ");
        builder.AddMarkupContent(122, "<div class=\"muted d-mt-6\">الهامش يقترح، والتقريب لفوق إلى خطوة النقد هو الذي يحكم — والأرقام تحت هي المخزّنة فعلًا.</div>\r\n            ");
        builder.OpenElement(123, "div");
        builder.AddAttribute(124, "class", "mt-8");
        builder.AddContent(125, Vm.ImportFileAr);
        builder.CloseElement();
        // The summary line appears only once a preview has produced a non-empty summary.
        if (!string.IsNullOrEmpty(Vm.PreviewSummaryAr))
        {
            builder.OpenElement(126, "div");
            builder.AddAttribute(127, "class", "bold d-mt-4");
            builder.AddContent(128, Vm.PreviewSummaryAr);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(129, "\r\n        ");
        builder.OpenElement(130, "div");
        builder.AddAttribute(131, "class", "table-wrap d-minh-200 d-import-grid");
        builder.OpenElement(132, "table");
        builder.AddAttribute(133, "class", "care-table");
        builder.AddMarkupContent(134, "<thead><tr><th style=\"min-width:70px\">السطر</th>\r\n                        <th style=\"min-width:150px\">بالملف</th>\r\n                        <th style=\"min-width:140px\">بالمخزون</th>\r\n                        <th style=\"min-width:85px\">الحالة</th>\r\n                        <th style=\"min-width:105px\">السعر القديم</th>\r\n                        <th style=\"min-width:105px\">السعر الجديد</th>\r\n                        <th style=\"min-width:220px\">الملاحظة</th></tr></thead>\r\n                ");
        builder.OpenElement(135, "tbody");
        // Preview rows come from PreviewRows in order and are keyed by instance, like the
        // catalogue rows.
        foreach (ImportPreviewRow line in Vm.PreviewRows)
        {
            builder.OpenElement(136, "tr");
            builder.SetKey(line);
            builder.OpenElement(137, "td");
            builder.AddContent(138, line.LineNumberText);
            builder.CloseElement();
            builder.AddMarkupContent(139, "\r\n                            ");
            builder.OpenElement(140, "td");
            builder.AddContent(141, line.SourceNameAr);
            builder.CloseElement();
            builder.AddMarkupContent(142, "\r\n                            ");
            builder.OpenElement(143, "td");
            builder.AddContent(144, line.MatchedNameAr);
            builder.CloseElement();
            builder.AddMarkupContent(145, "\r\n                            ");
            builder.OpenElement(146, "td");
            builder.OpenComponent<CareBadge>(147);
            builder.AddComponentParameter(148, "Text", line.VerdictAr);
            builder.AddComponentParameter(149, "Tone", line.VerdictTone);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(150, "\r\n                            ");
            builder.OpenElement(151, "td");
            builder.AddContent(152, line.OldPriceAr);
            builder.CloseElement();
            builder.AddMarkupContent(153, "\r\n                            ");
            builder.OpenElement(154, "td");
            builder.AddContent(155, line.NewPriceAr);
            builder.CloseElement();
            builder.AddMarkupContent(156, "\r\n                            ");
            builder.OpenElement(157, "td");
            builder.AddContent(158, line.ReasonAr);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(159, "\r\n            ");
        builder.OpenComponent<CareStateBlock>(160);
        // Shown while PreviewRows has zero rows, meaning no file has been previewed yet or the
        // preview produced no lines.
        builder.AddComponentParameter(161, "Visible", Vm.PreviewRows.Count == 0);
        builder.AddComponentParameter(162, "Title", "لم يُقرأ ملفُّ أسعارٍ بعد");
        builder.AddComponentParameter(163, "Detail", "اختر ملفًا فتظهر أسطرُه كلُّها: ما يطابق المخزون وما لا يطابق، والسعرُ قبلَه وبعده — قبل أن يُحفَظ شيء.");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(164, "\r\n\r\n    ");

        builder.OpenElement(165, "div");
        builder.AddAttribute(166, "class", "d-import-foot");
        builder.OpenElement(167, "div");
        builder.AddAttribute(168, "class", "row wrap");
        builder.AddMarkupContent(169, "<label for=\"pi-unit\">الوحدة الأساسية</label>\r\n            ");
        builder.OpenElement(170, "select");
        builder.AddAttribute(171, "id", "pi-unit");
        builder.AddAttribute(172, "class", "compact d-w150");
        // The select's value comes from PullBaseUnitCode, and onchange writes the chosen option's
        // code back. The options come from the static BaseUnits list, each showing its Arabic
        // label and submitting its code.
        builder.AddAttribute(173, "value", Vm.PullBaseUnitCode);
        builder.AddAttribute(174, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.PullBaseUnitCode = Text(e)));
        foreach (CodeChoice<string> unit in PriceImportViewModel.BaseUnits)
        {
            builder.OpenElement(175, "option");
            builder.AddAttribute(176, "value", unit.Code);
            builder.AddContent(177, unit.LabelAr);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(178, "\r\n            ");
        builder.AddMarkupContent(179, "<label class=\"d-ms-16\" for=\"pi-pack\">عدد الوحدات في العلبة</label>\r\n            ");
        builder.OpenElement(180, "input");
        builder.AddAttribute(181, "id", "pi-pack");
        builder.AddAttribute(182, "class", "compact ltr d-w90");
        builder.AddAttribute(183, "inputmode", "numeric");
        // Like the margin box, the pack count is held as raw text; parsing and range checks belong
        // to the view model's PullCommand.
        builder.AddAttribute(184, "value", Vm.PullUnitsPerPackText);
        builder.AddAttribute(185, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.PullUnitsPerPackText = Text(e)));
        builder.CloseElement();
        builder.AddMarkupContent(186, "\r\n            ");
        builder.OpenComponent<Btn>(187);
        builder.AddComponentParameter(188, "Text", "سحب للمخزون");
        builder.AddComponentParameter(189, "Class", "compact d-w140 d-ms-16");
        builder.AddComponentParameter(190, "Command", Vm.PullCommand);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(191, "\r\n        ");
        builder.OpenElement(192, "div");
        builder.AddAttribute(193, "class", "row wrap d-mt-10");
        builder.OpenComponent<Btn>(194);
        builder.AddComponentParameter(195, "Kind", "primary");
        builder.AddComponentParameter(196, "Text", "تأكيد الاستيراد");
        builder.AddComponentParameter(197, "Class", "compact d-w160");
        builder.AddComponentParameter(198, "Command", Vm.ConfirmImportCommand);
        builder.CloseComponent();
        // The import result appears beside the confirm button only after the view model has set a
        // non-empty message.
        if (!string.IsNullOrEmpty(Vm.ImportResultAr))
        {
            builder.OpenElement(199, "span");
            builder.AddAttribute(200, "class", "ok-text d-ms-16");
            builder.AddContent(201, Vm.ImportResultAr);
            builder.CloseElement();
        }
        builder.CloseElement();
        // The pull result gets its own line and is shown only when it is non-empty.
        if (!string.IsNullOrEmpty(Vm.PullResultAr))
        {
            builder.OpenElement(202, "div");
            builder.AddAttribute(203, "class", "ok-text mt-8");
            builder.AddContent(204, Vm.PullResultAr);
            builder.CloseElement();
        }
        // Rendered on every pass with the current ErrorMessageAr, including the message set by
        // OnFileChosen when a file cannot be read.
        builder.OpenComponent<CareBanner>(205);
        builder.AddComponentParameter(206, "Text", Vm.ErrorMessageAr);
        builder.AddComponentParameter(207, "Class", "d-mt-4");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>قراءة ما كتبه صاحب الشاشة.</summary>
    private static string Text(ChangeEventArgs e) => e.Value?.ToString() ?? string.Empty;

    /// <summary>
    /// Copies the browser file to local disk, offers the path to the session's import source, then
    /// awaits the preview command. The local copy exists only until that await returns, because the
    /// finally block deletes it.
    /// </summary>
    private async Task OnFileChosen(InputFileChangeEventArgs e)
    {
        // A fresh GUID folder per upload, in "N" format (32 hex digits with no dashes), keeps two
        // uploads with the same file name from colliding. It also lets cleanup delete the whole
        // folder at once.
        string folder = Path.Combine(Path.GetTempPath(), "care-imports", Guid.NewGuid().ToString("N"));
        // The browser-supplied name is cleaned before it is joined to the folder, so the file
        // stays inside that folder.
        string path = Path.Combine(folder, SafeFileName(e.File.Name));
        try
        {
            Directory.CreateDirectory(folder);
            // The inner using block closes and flushes the target file before Offer and the
            // preview run. Without it, the preview could read a half-written or locked file.
            await using (FileStream target = File.Create(path))
            {
                // The stream enforces MaxUploadBytes; no cancellation token is passed, so the copy
                // runs to completion or fails.
                await using Stream source = e.File.OpenReadStream(MaxUploadBytes, CancellationToken.None);
                await source.CopyToAsync(target);
            }
            // This must come before Run, so the preview command finds the uploaded path in the
            // session's BrowserImportSource.
            Session.Get<BrowserImportSource>().Offer(path);
            // Runs the preview through the base class helper, with no command parameter, the same
            // way the desktop button would.
            await Run(Vm.PreviewImportCommand, null);
        }
        catch (IOException)
        {
            // Covers an oversized file and disk or stream read errors. Other exception types are
            // not caught here and still propagate after the finally block runs.
            Vm.ErrorMessageAr = "تعذّرت قراءة الملف.";
        }
        finally
        {
            // Runs on success and on failure alike: the temporary folder is removed and the file
            // input is reset for the next pick.
            TryDelete(folder);
            _fileKey++;
        }
    }

    /// <summary>
    /// Strips any directory part and replaces each invalid file-name character with '_'. For
    /// example, "C:/lists/prices.csv" becomes "prices.csv". If the result is empty or whitespace,
    /// it falls back to "price-list.csv", so Path.Combine always receives a usable name.
    /// </summary>
    private static string SafeFileName(string name)
    {
        // Keeps only the last path segment, as the current platform splits paths, so a name
        // carrying directory parts cannot steer the copy outside the GUID folder.
        string safe = Path.GetFileName(name);
        foreach (char invalid in Path.GetInvalidFileNameChars())
        {
            // Which characters count as invalid depends on the platform running the server.
            safe = safe.Replace(invalid, '_');
        }
        // For example, a name that reduces to "" or "   " falls back to the default name.
        return string.IsNullOrWhiteSpace(safe) ? "price-list.csv" : safe;
    }

    /// <summary>
    /// Deletes the upload folder and everything in it, ignoring IO and access errors. A failed
    /// cleanup only leaves a folder in the temp directory and never replaces the upload's own
    /// outcome or error message.
    /// </summary>
    private static void TryDelete(string folder)
    {
        try
        {
            // The existence check covers uploads that failed before CreateDirectory ran, for
            // example when the folder could not be created.
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
