/*
 * Renders the reports screen for a ReportsViewModel by building the Blazor render tree by hand. A
 * header strip holds the day, from and to date inputs, a load button and an optional integrity
 * banner. Below it, a tab strip whose thirteen keys pick one switch case in the body, and an error
 * banner at the bottom. Every dynamic value is read from Vm, and every input, click or tab change
 * writes back into Vm or hands a Vm command to a button. SelectTab and SetInt parse browser
 * strings with the invariant culture that Key uses to format the tab keys, and OnViewModelSet
 * passes the two paged sub-models to Watch.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;
using AlsaNor.Ui.Screens.Reports;

namespace AlsaNor.Ui.Screens;

/// <summary>التقارير: شريط النطاق الزمني متينٌ في الرأس والجداول تملأ الباقي.</summary>
public class ReportsView : VmView<ReportsViewModel>
{
    /// <summary>
    /// Formats a tab index with the invariant culture, so the key is plain ASCII digits whatever
    /// the current culture. For example, Key(12) gives "12". SelectTab parses keys with the same
    /// culture and NumberStyles.None, so every key built here parses back to the index it came
    /// from.
    /// </summary>
    private static string Key(int index) => index.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Thirteen tab definitions whose position, key and switch case line up: the entry at position
    /// i has key Key(i) and is drawn by case i in BuildRenderTree. Inserting or reordering an entry
    /// without renumbering both the keys and the switch cases would put one tab's heading over
    /// another tab's body. Being static and readonly, the same array instance is passed to TabStrip
    /// on every render.
    /// </summary>
    private static readonly (string Key, string Heading)[] Tabs =
    [
        (Key(0), "اليوم"),
        (Key(1), "الورديّة / Z"),
        (Key(2), "الأكثر مبيعًا"),
        (Key(3), "الربحيّة"),
        (Key(4), "فروقات المخزون"),
        (Key(5), "سلامة البيانات"),
        (Key(6), "الحماية من السرقة"),
        (Key(7), "سجلّ المراقَبة"),
        (Key(8), "التحليلات الحيّة"),
        (Key(9), "سجلّ التدقيق"),
        (Key(10), "سجلّ الحضور"),
        (Key(11), "مقارنة الأسعار"),
        (Key(12), "تسلسل المستندات"),
    ];

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Root element of the screen. It stays open through the header strip, the report body and
        // the error banner, and the last CloseElement in this method closes it. The first argument
        // of each builder call is a sequence number that Blazor uses to match frames between
        // renders. Keep these numbers literal and ascending in source order, and give any new
        // frame a number that fits that order.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "screen rep");

        // شريط النطاق الزمني
        builder.OpenElement(2, "div");
        // The header strip sits above the switch, so the date range and load button show on every
        // tab, whichever report is selected.
        builder.AddAttribute(3, "class", "row wrap rep-strip");
        // Static label text goes in as raw markup. Its trailing line break and indentation become
        // whitespace text between the label and the input, which can affect inline spacing between
        // them.
        builder.AddMarkupContent(4, "<label for=\"rep-day\">اليوم</label>\r\n        ");
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "id", "rep-day");
        builder.AddAttribute(7, "class", "ltr compact rep-date");
        // The value attribute is written from Vm.DayDate on each render, and the oninput handler
        // below writes each keystroke back. Together they give a two-way binding without @bind.
        // The text is stored exactly as typed: this view does not parse or check it as a date.
        builder.AddAttribute(8, "value", Vm.DayDate);
        // Each input event replaces Vm.DayDate with the field's current text. A null event value
        // becomes the empty string, so this handler never stores null. The callback has this
        // component as its receiver, so Blazor routes the event through the component when it
        // fires.
        builder.AddAttribute(9, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => { Vm.DayDate = e.Value?.ToString() ?? string.Empty; }));
        builder.CloseElement();
        builder.AddMarkupContent(10, "\r\n        ");
        builder.AddMarkupContent(11, "<label for=\"rep-from\" class=\"rep-gap\">من</label>\r\n        ");
        builder.OpenElement(12, "input");
        builder.AddAttribute(13, "id", "rep-from");
        builder.AddAttribute(14, "class", "ltr compact rep-date");
        // Start of the range, bound the same hand-written way as the day field. FromDate and
        // ToDate are stored as independent strings, and this view never compares them with each
        // other.
        builder.AddAttribute(15, "value", Vm.FromDate);
        // Same pattern as the day handler: the raw input text, or the empty string when the event
        // value is null, replaces Vm.FromDate on every keystroke.
        builder.AddAttribute(16, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => { Vm.FromDate = e.Value?.ToString() ?? string.Empty; }));
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n        ");
        builder.AddMarkupContent(18, "<label for=\"rep-to\" class=\"rep-gap\">إلى</label>\r\n        ");
        builder.OpenElement(19, "input");
        builder.AddAttribute(20, "id", "rep-to");
        builder.AddAttribute(21, "class", "ltr compact rep-date");
        // End of the range, bound the same way. Clearing the field stores the empty string in
        // Vm.ToDate.
        builder.AddAttribute(22, "value", Vm.ToDate);
        builder.AddAttribute(23, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => { Vm.ToDate = e.Value?.ToString() ?? string.Empty; }));
        builder.CloseElement();
        builder.AddMarkupContent(24, "\r\n        ");
        // The load button only receives LoadCommand from the view model. Which of the three date
        // fields the load uses, and what it loads, is decided by that command, not by this view.
        builder.OpenComponent<Btn>(25);
        builder.AddComponentParameter(26, "Kind", "primary");
        builder.AddComponentParameter(27, "Text", "عرض");
        builder.AddComponentParameter(28, "Command", Vm.LoadCommand);
        builder.AddComponentParameter(29, "Class", "rep-gap rep-load");
        // tabindex is passed to Btn as a component parameter with the string value -1. Every Btn
        // on this screen gets the same value except the load button on the register tab.
        builder.AddComponentParameter(30, "tabindex", "-1");
        builder.CloseComponent();
        // The integrity banner joins the strip only when IntegrityBannerAr has text; null and
        // empty both skip it. Because it sits above the switch, it shows on every tab, not only on
        // the integrity tab.
        if (!string.IsNullOrEmpty(Vm.IntegrityBannerAr))
        {
            builder.OpenElement(31, "span");
            builder.AddAttribute(32, "class", "warn-text rep-integrity-strip");
            builder.AddContent(33, Vm.IntegrityBannerAr);
            builder.CloseElement();
        }
        // Closes the strip div. The integrity span, when present, is its last child, so it follows
        // the load button.
        builder.CloseElement();
        builder.AddMarkupContent(34, "\r\n\r\n    ");

        // جسم التقارير
        builder.OpenElement(35, "div");
        // The report body holds the tab strip and then exactly one tab's content, chosen by
        // Vm.SelectedTabIndex.
        builder.AddAttribute(36, "class", "rep-body");
        builder.OpenComponent<TabStrip>(37);
        // The same static Tabs array is passed on every render, so the tab list itself never
        // changes between renders.
        builder.AddComponentParameter(38, "Tabs", Tabs);
        // The active key is formatted the same way as Key. An index of 3 goes out as "3", which
        // equals the key of the fourth entry in Tabs.
        builder.AddComponentParameter(39, "Active", Vm.SelectedTabIndex.ToString(CultureInfo.InvariantCulture));
        // When TabStrip reports a key, SelectTab parses it back to an int and stores it in
        // Vm.SelectedTabIndex. The switch below then draws the matching case on the next render.
        builder.AddComponentParameter(40, "ActiveChanged", EventCallback.Factory.Create<string>(this, SelectTab));
        builder.CloseComponent();

        // Each case draws one report. Cases 0 through 7 build their content inline, and cases 8
        // through 12 hand a sub-model from Vm to a dedicated child view. An index with no matching
        // case, such as -1 or 13, draws no tab body, leaving only the tab strip here and the error
        // banner after the body. Each case uses its own block of sequence numbers, so frames from
        // one tab are never matched against frames from another when the tab changes.
        switch (Vm.SelectedTabIndex)
        {
            // Day report: an optional provisional warning, the day figures, a profit note, a
            // clickable table of drawer sessions, an empty-state block and a print button, stacked
            // in one column div.
            case 0:
                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "col rep-tab");
                // The provisional warning is drawn only when DayProvisionalAr has text, so a day
                // without it shows the figures first.
                if (!string.IsNullOrEmpty(Vm.DayProvisionalAr))
                {
                    builder.OpenElement(43, "div");
                    builder.AddAttribute(44, "class", "warn-text");
                    builder.AddContent(45, Vm.DayProvisionalAr);
                    builder.CloseElement();
                }
                // FigureLines receives Vm.DayFigures as-is; the figures and their order come
                // entirely from the view model.
                builder.OpenComponent<FigureLines>(46);
                builder.AddComponentParameter(47, "Items", Vm.DayFigures);
                builder.CloseComponent();
                builder.AddMarkupContent(48, "\r\n                    ");
                builder.OpenElement(49, "div");
                builder.AddAttribute(50, "class", "muted rep-note");
                // ProfitNote is always added, even when empty, so the note div is present on every
                // render of this tab.
                builder.AddContent(51, Vm.ProfitNote);
                builder.CloseElement();
                builder.AddMarkupContent(52, "\r\n                    ");
                builder.AddMarkupContent(53, "<div class=\"bold rep-sub\">الأدراج</div>\r\n                    ");
                // The max-height style caps the sessions table's height at 240 pixels, whatever
                // the number of sessions.
                builder.OpenElement(54, "div");
                builder.AddAttribute(55, "class", "table-wrap rep-list");
                builder.AddAttribute(56, "style", "max-height:240px");
                builder.OpenElement(57, "table");
                builder.AddAttribute(58, "class", "care-table");
                // The header is static markup. Its six columns must stay in the same order as the
                // six td cells built per row below, so adding or removing a column means editing
                // both places.
                builder.AddMarkupContent(59, "<thead><tr><th style=\"width:170px\">رقم الورديّة</th>\r\n                                    <th style=\"width:160px\">الكاشير</th>\r\n                                    <th style=\"width:120px\">الحالة</th>\r\n                                    <th class=\"num\" style=\"width:140px\">النقد المتوقّع</th>\r\n                                    <th class=\"num\" style=\"width:140px\">النقد المعدود</th>\r\n                                    <th class=\"num\" style=\"width:120px\">الفرق</th></tr></thead>\r\n                            ");
                builder.OpenElement(60, "tbody");
                // Draws one row per session, in the order Vm.Sessions yields them. An empty list
                // leaves the tbody empty, and the CareStateBlock after the table handles that
                // case.
                foreach (DaySessionLineRow row in Vm.Sessions)
                {
                    builder.OpenElement(61, "tr");
                    // Selection is by object identity. The selected row gets "clickable selected";
                    // every other row gets "clickable " with a trailing space, because
                    // concatenating null adds nothing. If Vm.Sessions is rebuilt with new row
                    // objects, a SelectedSession held from before matches none of them.
                    builder.AddAttribute(62, "class", "clickable " + (ReferenceEquals(row, Vm.SelectedSession) ? "selected" : null));
                    // Clicking a row stores that row object as Vm.SelectedSession. The foreach
                    // variable is fresh on each iteration, so each handler captures its own row
                    // rather than the last one.
                    builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Vm.SelectedSession = row; }));
                    // Keying the tr by its row object lets Blazor keep each element matched to the
                    // same session when rows are inserted, removed or reordered, instead of
                    // matching them by position.
                    builder.SetKey(row);
                    builder.OpenElement(64, "td");
                    builder.OpenElement(65, "span");
                    builder.AddAttribute(66, "class", "ltr");
                    // The session number sits in a span with the ltr class, the same class this
                    // screen puts on codes, dates and batch numbers.
                    builder.AddContent(67, row.SessionNumber);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(68, "\r\n                                        ");
                    builder.OpenElement(69, "td");
                    builder.AddContent(70, row.OpenedByDisplayName);
                    builder.CloseElement();
                    builder.AddMarkupContent(71, "\r\n                                        ");
                    builder.OpenElement(72, "td");
                    // The status cell is a CareBadge whose text and tone both come from the row;
                    // this view maps no status values itself.
                    builder.OpenComponent<CareBadge>(73);
                    builder.AddComponentParameter(74, "Text", row.StatusAr);
                    builder.AddComponentParameter(75, "Tone", row.StatusTone);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(76, "\r\n                                        ");
                    builder.OpenElement(77, "td");
                    builder.AddAttribute(78, "class", "num");
                    // Cash amounts arrive as preformatted text on the row, so number format and
                    // sign display are settled before rendering. The num class matches the class
                    // on the numeric header cells.
                    builder.AddContent(79, row.ExpectedCashText);
                    builder.CloseElement();
                    builder.AddMarkupContent(80, "\r\n                                        ");
                    builder.OpenElement(81, "td");
                    builder.AddAttribute(82, "class", "num");
                    builder.AddContent(83, row.CountedCashText);
                    builder.CloseElement();
                    builder.AddMarkupContent(84, "\r\n                                        ");
                    builder.OpenElement(85, "td");
                    builder.AddAttribute(86, "class", "num");
                    builder.AddContent(87, row.DifferenceText);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // Closes tbody and then table. The CareStateBlock below still sits inside the
                // table-wrap div, which closes right after it.
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(88, "\r\n                        ");
                builder.OpenComponent<CareStateBlock>(89);
                // Visible is true only when Vm.Sessions has no items. The block is added on every
                // render and only its Visible parameter changes, so the tree keeps the same shape
                // whether the list is empty or not.
                builder.AddComponentParameter(90, "Visible", Vm.Sessions.Count == 0);
                builder.AddComponentParameter(91, "Title", "لا ورديّةَ في هذا اليوم المحاسبيّ");
                builder.AddComponentParameter(92, "Detail", "تُفتَح الورديّةُ بدخول الكاشير وتُغلَق بعدِّ الدرج. اختر يومًا آخر إن كان يومُك لم يبدأ بعد.");
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(93, "\r\n                    ");
                builder.OpenElement(94, "div");
                builder.AddAttribute(95, "class", "row end");
                builder.OpenComponent<Btn>(96);
                builder.AddComponentParameter(97, "Text", "طباعة تقرير اليوم");
                // Printing is delegated to PrintDayCommand. The button passes no arguments, so
                // whichever day is printed comes from the view model's own state.
                builder.AddComponentParameter(98, "Command", Vm.PrintDayCommand);
                builder.AddComponentParameter(99, "Class", "rep-print");
                builder.AddComponentParameter(100, "tabindex", "-1");
                builder.CloseComponent();
                builder.CloseElement();
                // Closes the day tab's column div, ending case 0's content inside the report body.
                builder.CloseElement();
                break;

            // Shift report: an optional heading and provisional warning, the shift figures, the
            // cash book for one drawer, an empty-state block and a print button.
            case 1:
                builder.OpenElement(101, "div");
                builder.AddAttribute(102, "class", "col rep-tab");
                // The h2 heading is drawn only when ShiftHeadingAr has text, so no empty heading
                // element is ever emitted.
                if (!string.IsNullOrEmpty(Vm.ShiftHeadingAr))
                {
                    builder.OpenElement(103, "h2");
                    builder.AddAttribute(104, "class", "h-section");
                    builder.AddContent(105, Vm.ShiftHeadingAr);
                    builder.CloseElement();
                }
                // Same optional warning pattern as the day tab, fed by the shift's own
                // ShiftProvisionalAr text.
                if (!string.IsNullOrEmpty(Vm.ShiftProvisionalAr))
                {
                    builder.OpenElement(106, "div");
                    builder.AddAttribute(107, "class", "warn-text");
                    builder.AddContent(108, Vm.ShiftProvisionalAr);
                    builder.CloseElement();
                }
                builder.OpenComponent<FigureLines>(109);
                builder.AddComponentParameter(110, "Items", Vm.ShiftFigures);
                builder.CloseComponent();
                builder.AddMarkupContent(111, "\r\n                    ");
                builder.AddMarkupContent(112, "<div class=\"bold rep-sub\">دفتر النقد — كلّ حركة على هذا الدرج</div>\r\n                    ");
                builder.OpenElement(113, "div");
                builder.AddAttribute(114, "class", "table-wrap rep-list");
                // Unlike the sessions table, this wrapper also has a min-height of 140 pixels, so
                // its area keeps some height even when the cash book is empty.
                builder.AddAttribute(115, "style", "min-height:140px;max-height:260px");
                builder.OpenElement(116, "table");
                builder.AddAttribute(117, "class", "care-table");
                // Six static header columns that must stay in step with the six cells per entry
                // below.
                builder.AddMarkupContent(118, "<thead><tr><th style=\"width:140px\">النوع</th>\r\n                                    <th style=\"width:80px\">الاتجاه</th>\r\n                                    <th style=\"width:140px\">المستخدم</th>\r\n                                    <th style=\"width:220px\">البيان</th>\r\n                                    <th class=\"num\" style=\"width:130px\">المبلغ</th>\r\n                                    <th class=\"num\" style=\"width:130px\">الرصيد بعده</th></tr></thead>\r\n                            ");
                builder.OpenElement(119, "tbody");
                // Entries are listed in the order ShiftCashBook yields them. The balance after
                // each movement is read from the entry, not summed here, so each row shows exactly
                // the text the entry carries.
                foreach (ShiftCashBookRow entry in Vm.ShiftCashBook)
                {
                    builder.OpenElement(120, "tr");
                    // Keyed by entry object like the session rows, but with no click handler, so
                    // cash book rows are display-only.
                    builder.SetKey(entry);
                    builder.OpenElement(121, "td");
                    builder.AddContent(122, entry.ClassAr);
                    builder.CloseElement();
                    builder.AddMarkupContent(123, "\r\n                                        ");
                    builder.OpenElement(124, "td");
                    builder.AddContent(125, entry.DirectionAr);
                    builder.CloseElement();
                    builder.AddMarkupContent(126, "\r\n                                        ");
                    builder.OpenElement(127, "td");
                    builder.AddContent(128, entry.ActorAr);
                    builder.CloseElement();
                    builder.AddMarkupContent(129, "\r\n                                        ");
                    builder.OpenElement(130, "td");
                    builder.AddContent(131, entry.DetailAr);
                    builder.CloseElement();
                    builder.AddMarkupContent(132, "\r\n                                        ");
                    builder.OpenElement(133, "td");
                    builder.AddAttribute(134, "class", "num");
                    builder.AddContent(135, entry.AmountAr);
                    builder.CloseElement();
                    builder.AddMarkupContent(136, "\r\n                                        ");
                    builder.OpenElement(137, "td");
                    builder.AddAttribute(138, "class", "num");
                    builder.AddContent(139, entry.RunningBalanceAr);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(140, "\r\n                        ");
                builder.OpenComponent<CareStateBlock>(141);
                // Visible only when ShiftCashBook is empty. The empty-state title asks the user to
                // choose a shift.
                builder.AddComponentParameter(142, "Visible", Vm.ShiftCashBook.Count == 0);
                builder.AddComponentParameter(143, "Title", "اختر ورديّةً يظهر صندوقُها");
                builder.AddComponentParameter(144, "Detail", "كلُّ حركةِ نقدٍ في الورديّة المختارة بترتيبها، والرصيدُ بعد كلِّ واحدةٍ منها.");
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(145, "\r\n                    ");
                builder.OpenElement(146, "div");
                builder.AddAttribute(147, "class", "row end");
                builder.OpenComponent<Btn>(148);
                builder.AddComponentParameter(149, "Text", "طباعة تقرير الورديّة");
                // Printing is delegated to PrintShiftCommand, with no arguments from the view, the
                // same way the day tab does it.
                builder.AddComponentParameter(150, "Command", Vm.PrintShiftCommand);
                builder.AddComponentParameter(151, "Class", "rep-print");
                builder.AddComponentParameter(152, "tabindex", "-1");
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                break;

            // Top-selling report: one page of items in a table, an empty-state block, the shared
            // unnetted-profit note and a previous/next pager.
            case 2:
                builder.OpenElement(153, "div");
                builder.AddAttribute(154, "class", "col rep-tab");
                builder.OpenElement(155, "div");
                builder.AddAttribute(156, "class", "table-wrap rep-list");
                builder.OpenElement(157, "table");
                builder.AddAttribute(158, "class", "care-table");
                // Eight static header columns. The eight td cells per item below follow the same
                // order: SKU, name, quantity, packs, revenue, cost, profit and sale count.
                builder.AddMarkupContent(159, "<thead><tr><th style=\"width:130px\">الرمز</th>\r\n                                    <th style=\"width:240px\">الصنف</th>\r\n                                    <th class=\"num\" style=\"width:130px\">الكمية (وحدات)</th>\r\n                                    <th class=\"num\" style=\"width:90px\">العلب</th>\r\n                                    <th class=\"num\" style=\"width:140px\">المبيعات (د.ع)</th>\r\n                                    <th class=\"num\" style=\"width:150px\">الكلفة (فلس)</th>\r\n                                    <th class=\"num\" style=\"width:130px\">الربح (د.ع)</th>\r\n                                    <th class=\"num\" style=\"width:120px\">عدد الفواتير</th></tr></thead>\r\n                            ");
                builder.OpenElement(160, "tbody");
                // TopSelling.Rows holds only the current page. Moving between pages goes through
                // the previous and next commands below, and this loop draws whatever that page
                // holds.
                foreach (TopSellingItemLine item in Vm.TopSelling.Rows)
                {
                    builder.OpenElement(161, "tr");
                    // Keyed by item so rows keep their elements when a page changes or reorders.
                    builder.SetKey(item);
                    builder.OpenElement(162, "td");
                    builder.OpenElement(163, "span");
                    builder.AddAttribute(164, "class", "ltr");
                    // The SKU goes in an ltr span, like the other codes on this screen.
                    builder.AddContent(165, item.Sku);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(166, "\r\n                                        ");
                    builder.OpenElement(167, "td");
                    builder.AddContent(168, item.ItemNameAr);
                    builder.CloseElement();
                    builder.AddMarkupContent(169, "\r\n                                        ");
                    builder.OpenElement(170, "td");
                    builder.AddAttribute(171, "class", "num");
                    builder.AddContent(172, item.QtyText);
                    builder.CloseElement();
                    builder.AddMarkupContent(173, "\r\n                                        ");
                    builder.OpenElement(174, "td");
                    builder.AddAttribute(175, "class", "num");
                    builder.AddContent(176, item.PacksText);
                    builder.CloseElement();
                    builder.AddMarkupContent(177, "\r\n                                        ");
                    builder.OpenElement(178, "td");
                    builder.AddAttribute(179, "class", "num");
                    builder.AddContent(180, item.RevenueText);
                    builder.CloseElement();
                    builder.AddMarkupContent(181, "\r\n                                        ");
                    builder.OpenElement(182, "td");
                    builder.AddAttribute(183, "class", "num");
                    builder.AddContent(184, item.CostText);
                    builder.CloseElement();
                    builder.AddMarkupContent(185, "\r\n                                        ");
                    builder.OpenElement(186, "td");
                    builder.AddAttribute(187, "class", "num");
                    builder.AddContent(188, item.ProfitText);
                    builder.CloseElement();
                    builder.AddMarkupContent(189, "\r\n                                        ");
                    builder.OpenElement(190, "td");
                    builder.AddAttribute(191, "class", "num");
                    builder.AddContent(192, item.SaleCountText);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(193, "\r\n                        ");
                builder.OpenComponent<CareStateBlock>(194);
                // Visible only when the current page has no rows.
                builder.AddComponentParameter(195, "Visible", Vm.TopSelling.Rows.Count == 0);
                builder.AddComponentParameter(196, "Title", "لا مبيعاتٍ في هذه المدّة");
                builder.AddComponentParameter(197, "Detail", "يُرتَّب الأكثرُ مبيعًا بالكميّة وبالربح معًا. اختر مدّةً فيها بيعٌ مسجَّل.");
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(198, "\r\n                    ");
                builder.OpenElement(199, "div");
                builder.AddAttribute(200, "class", "muted");
                // The same UnnettedProfitNote also appears under the profitability tab, so any
                // change to its wording affects both tabs.
                builder.AddContent(201, Vm.UnnettedProfitNote);
                builder.CloseElement();
                builder.AddMarkupContent(202, "\r\n                    ");
                builder.OpenElement(203, "div");
                // Pager row: a previous button, the page number text from TopSelling and a next
                // button. Whether a button can act on the first or last page is up to each
                // command.
                builder.AddAttribute(204, "class", "row rep-pager");
                builder.OpenComponent<Btn>(205);
                builder.AddComponentParameter(206, "Text", "السابق");
                builder.AddComponentParameter(207, "Command", Vm.PreviousTopSellingPageCommand);
                builder.AddComponentParameter(208, "Class", "rep-page-btn");
                builder.AddComponentParameter(209, "tabindex", "-1");
                builder.CloseComponent();
                builder.AddMarkupContent(210, "\r\n                        ");
                builder.OpenElement(211, "span");
                builder.AddAttribute(212, "class", "ltr bold rep-page-no");
                // PageNumberText is shown as given by the sub-model; no page arithmetic happens in
                // this view.
                builder.AddContent(213, Vm.TopSelling.PageNumberText);
                builder.CloseElement();
                builder.AddMarkupContent(214, "\r\n                        ");
                builder.OpenComponent<Btn>(215);
                builder.AddComponentParameter(216, "Text", "التالي");
                builder.AddComponentParameter(217, "Command", Vm.NextTopSellingPageCommand);
                builder.AddComponentParameter(218, "Class", "rep-page-btn");
                builder.AddComponentParameter(219, "tabindex", "-1");
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                break;

            // Per-batch profitability report, laid out like the top-selling tab: a paged table, an
            // empty-state block, the shared note and a pager bound to the profitability commands.
            case 3:
                builder.OpenElement(220, "div");
                builder.AddAttribute(221, "class", "col rep-tab");
                builder.OpenElement(222, "div");
                builder.AddAttribute(223, "class", "table-wrap rep-list");
                builder.OpenElement(224, "table");
                builder.AddAttribute(225, "class", "care-table");
                // Eight static header columns matching the eight cells per batch below: item,
                // batch number, expiry, quantity, revenue, cost, profit and margin.
                builder.AddMarkupContent(226, "<thead><tr><th style=\"width:240px\">الصنف</th>\r\n                                    <th style=\"width:130px\">الدفعة</th>\r\n                                    <th style=\"width:130px\">الصلاحية</th>\r\n                                    <th class=\"num\" style=\"width:130px\">الكمية (وحدات)</th>\r\n                                    <th class=\"num\" style=\"width:140px\">المبيعات (د.ع)</th>\r\n                                    <th class=\"num\" style=\"width:150px\">الكلفة (فلس)</th>\r\n                                    <th class=\"num\" style=\"width:130px\">الربح (د.ع)</th>\r\n                                    <th class=\"num\" style=\"width:110px\">الهامش</th></tr></thead>\r\n                            ");
                builder.OpenElement(227, "tbody");
                // Profitability.Rows is the current page only; the pager below changes which page
                // the sub-model holds.
                foreach (BatchProfitLine batch in Vm.Profitability.Rows)
                {
                    builder.OpenElement(228, "tr");
                    builder.SetKey(batch);
                    builder.OpenElement(229, "td");
                    builder.AddContent(230, batch.ItemNameAr);
                    builder.CloseElement();
                    builder.AddMarkupContent(231, "\r\n                                        ");
                    builder.OpenElement(232, "td");
                    builder.OpenElement(233, "span");
                    builder.AddAttribute(234, "class", "ltr");
                    // The batch number and expiry date each go in an ltr span, the same treatment
                    // as the session numbers and SKUs.
                    builder.AddContent(235, batch.BatchNo);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(236, "\r\n                                        ");
                    builder.OpenElement(237, "td");
                    builder.OpenElement(238, "span");
                    builder.AddAttribute(239, "class", "ltr");
                    builder.AddContent(240, batch.ExpiryDate);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(241, "\r\n                                        ");
                    builder.OpenElement(242, "td");
                    builder.AddAttribute(243, "class", "num");
                    builder.AddContent(244, batch.QtyText);
                    builder.CloseElement();
                    builder.AddMarkupContent(245, "\r\n                                        ");
                    builder.OpenElement(246, "td");
                    builder.AddAttribute(247, "class", "num");
                    builder.AddContent(248, batch.RevenueText);
                    builder.CloseElement();
                    builder.AddMarkupContent(249, "\r\n                                        ");
                    builder.OpenElement(250, "td");
                    builder.AddAttribute(251, "class", "num");
                    builder.AddContent(252, batch.CostText);
                    builder.CloseElement();
                    builder.AddMarkupContent(253, "\r\n                                        ");
                    builder.OpenElement(254, "td");
                    builder.AddAttribute(255, "class", "num");
                    builder.AddContent(256, batch.ProfitText);
                    builder.CloseElement();
                    builder.AddMarkupContent(257, "\r\n                                        ");
                    builder.OpenElement(258, "td");
                    builder.AddAttribute(259, "class", "num");
                    builder.AddContent(260, batch.MarginText);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(261, "\r\n                        ");
                builder.OpenComponent<CareStateBlock>(262);
                // Visible only when the current profitability page is empty.
                builder.AddComponentParameter(263, "Visible", Vm.Profitability.Rows.Count == 0);
                builder.AddComponentParameter(264, "Title", "لا ربحَ يُحتسب في هذه المدّة");
                builder.AddComponentParameter(265, "Detail", "يُحتسَب الربحُ من كلفةِ الدفعةِ المبيعة نفسِها لا من متوسّط، فيحتاج مبيعاتٍ مقيَّدةً بدفعاتها.");
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(266, "\r\n                    ");
                builder.OpenElement(267, "div");
                builder.AddAttribute(268, "class", "muted");
                builder.AddContent(269, Vm.UnnettedProfitNote);
                builder.CloseElement();
                builder.AddMarkupContent(270, "\r\n                    ");
                builder.OpenElement(271, "div");
                builder.AddAttribute(272, "class", "row rep-pager");
                builder.OpenComponent<Btn>(273);
                builder.AddComponentParameter(274, "Text", "السابق");
                // Previous and next map to the profitability commands, kept apart from the
                // top-selling pager commands.
                builder.AddComponentParameter(275, "Command", Vm.PreviousProfitabilityPageCommand);
                builder.AddComponentParameter(276, "Class", "rep-page-btn");
                builder.AddComponentParameter(277, "tabindex", "-1");
                builder.CloseComponent();
                builder.AddMarkupContent(278, "\r\n                        ");
                builder.OpenElement(279, "span");
                builder.AddAttribute(280, "class", "ltr bold rep-page-no");
                // Page number text comes from the Profitability sub-model.
                builder.AddContent(281, Vm.Profitability.PageNumberText);
                builder.CloseElement();
                builder.AddMarkupContent(282, "\r\n                        ");
                builder.OpenComponent<Btn>(283);
                builder.AddComponentParameter(284, "Text", "التالي");
                builder.AddComponentParameter(285, "Command", Vm.NextProfitabilityPageCommand);
                builder.AddComponentParameter(286, "Class", "rep-page-btn");
                builder.AddComponentParameter(287, "tabindex", "-1");
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                break;

            // Stock variance report in two parts. First, unapproved and approved discrepancy
            // lists. Then, after a horizontal rule, a stock-count variance summary, three grouped
            // breakdowns and a table of variance lines.
            case 4:
                builder.OpenElement(288, "div");
                builder.AddAttribute(289, "class", "col rep-tab");
                builder.AddMarkupContent(290, "<div class=\"bold\">فروقات بلا اعتماد</div>\r\n                    ");
                // DiscrepancyRows is used twice with different lists: unapproved discrepancies
                // first, then approved ones. Only the Rows parameter tells the two apart.
                builder.OpenComponent<DiscrepancyRows>(291);
                builder.AddComponentParameter(292, "Rows", Vm.UnapprovedDiscrepancies);
                builder.CloseComponent();
                builder.AddMarkupContent(293, "\r\n                    ");
                builder.AddMarkupContent(294, "<div class=\"bold rep-sub\">فروقات معتمدة</div>\r\n                    ");
                builder.OpenComponent<DiscrepancyRows>(295);
                builder.AddComponentParameter(296, "Rows", Vm.ApprovedDiscrepancies);
                builder.CloseComponent();
                builder.AddMarkupContent(297, "\r\n                    <hr class=\"rep-rule\">\r\n                    ");
                builder.AddMarkupContent(298, "<div class=\"bold\">فروقات الجرد</div>\r\n                    ");
                builder.OpenElement(299, "div");
                // StockCountVarianceSummaryAr is added as plain text with no emptiness check, so
                // its div is present even when the summary is empty.
                builder.AddContent(300, Vm.StockCountVarianceSummaryAr);
                builder.CloseElement();
                builder.AddMarkupContent(301, "\r\n                    ");
                builder.AddMarkupContent(302, "<div>حسب القسم</div>\r\n                    ");
                // Three VarianceGroupRows instances show the same variance data grouped by
                // section, by counter and by shift, in that order. Each receives its own
                // precomputed list from Vm.
                builder.OpenComponent<VarianceGroupRows>(303);
                builder.AddComponentParameter(304, "Rows", Vm.VarianceBySection);
                builder.CloseComponent();
                builder.AddMarkupContent(305, "\r\n                    ");
                builder.AddMarkupContent(306, "<div class=\"mt-8\">حسب العادّ</div>\r\n                    ");
                builder.OpenComponent<VarianceGroupRows>(307);
                builder.AddComponentParameter(308, "Rows", Vm.VarianceByCounter);
                builder.CloseComponent();
                builder.AddMarkupContent(309, "\r\n                    ");
                builder.AddMarkupContent(310, "<div class=\"mt-8\">حسب الورديّة</div>\r\n                    ");
                builder.OpenComponent<VarianceGroupRows>(311);
                builder.AddComponentParameter(312, "Rows", Vm.VarianceByShift);
                builder.CloseComponent();
                builder.AddMarkupContent(313, "\r\n                    ");
                builder.AddMarkupContent(314, "<div class=\"mt-8\">السطور</div>\r\n                    ");
                builder.OpenElement(315, "div");
                builder.AddAttribute(316, "class", "table-wrap rep-list");
                builder.AddAttribute(317, "style", "max-height:240px");
                builder.OpenElement(318, "table");
                builder.AddAttribute(319, "class", "care-table");
                // Ten static header columns matching the ten cells per variance line below, from
                // the business date through to the name of the person who counted.
                builder.AddMarkupContent(320, "<thead><tr><th style=\"width:120px\">اليوم المحاسبي</th>\r\n                                    <th style=\"width:120px\">رقم الجرد</th>\r\n                                    <th style=\"width:200px\">الصنف</th>\r\n                                    <th style=\"width:130px\">القسم</th>\r\n                                    <th style=\"width:110px\">الدفعة</th>\r\n                                    <th class=\"num\" style=\"width:90px\">المسجَّل</th>\r\n                                    <th class=\"num\" style=\"width:90px\">المعدود</th>\r\n                                    <th class=\"num\" style=\"width:110px\">الفرق (وحدات)</th>\r\n                                    <th class=\"num\" style=\"width:140px\">قيمة الفرق (فلس)</th>\r\n                                    <th style=\"width:140px\">العادّ</th></tr></thead>\r\n                            ");
                builder.OpenElement(321, "tbody");
                // One row per variance line, in the order StockCountVariances yields them.
                // Quantities and values are preformatted text on each line.
                foreach (StockCountVarianceLine variance in Vm.StockCountVariances)
                {
                    builder.OpenElement(322, "tr");
                    // Keyed by variance line object so rows keep their elements across renders.
                    builder.SetKey(variance);
                    builder.OpenElement(323, "td");
                    builder.OpenElement(324, "span");
                    builder.AddAttribute(325, "class", "ltr");
                    builder.AddContent(326, variance.BusinessDate);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(327, "\r\n                                        ");
                    builder.OpenElement(328, "td");
                    builder.OpenElement(329, "span");
                    builder.AddAttribute(330, "class", "ltr");
                    builder.AddContent(331, variance.CountNumber);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(332, "\r\n                                        ");
                    builder.OpenElement(333, "td");
                    builder.AddContent(334, variance.ItemNameAr);
                    builder.CloseElement();
                    builder.AddMarkupContent(335, "\r\n                                        ");
                    builder.OpenElement(336, "td");
                    builder.AddContent(337, variance.SectionNameAr);
                    builder.CloseElement();
                    builder.AddMarkupContent(338, "\r\n                                        ");
                    builder.OpenElement(339, "td");
                    builder.OpenElement(340, "span");
                    builder.AddAttribute(341, "class", "ltr");
                    builder.AddContent(342, variance.BatchNo);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(343, "\r\n                                        ");
                    builder.OpenElement(344, "td");
                    builder.AddAttribute(345, "class", "num");
                    builder.AddContent(346, variance.SystemQtyText);
                    builder.CloseElement();
                    builder.AddMarkupContent(347, "\r\n                                        ");
                    builder.OpenElement(348, "td");
                    builder.AddAttribute(349, "class", "num");
                    builder.AddContent(350, variance.CountedQtyText);
                    builder.CloseElement();
                    builder.AddMarkupContent(351, "\r\n                                        ");
                    builder.OpenElement(352, "td");
                    builder.AddAttribute(353, "class", "num");
                    builder.AddContent(354, variance.VarianceQtyText);
                    builder.CloseElement();
                    builder.AddMarkupContent(355, "\r\n                                        ");
                    builder.OpenElement(356, "td");
                    builder.AddAttribute(357, "class", "num");
                    builder.AddContent(358, variance.VarianceValueText);
                    builder.CloseElement();
                    builder.AddMarkupContent(359, "\r\n                                        ");
                    builder.OpenElement(360, "td");
                    builder.AddContent(361, variance.CountedByNameAr);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(362, "\r\n                        ");
                builder.OpenComponent<CareStateBlock>(363);
                // Visible only when StockCountVariances is empty. This depends only on the detail
                // lines, not on the discrepancy lists or the grouped breakdowns above.
                builder.AddComponentParameter(364, "Visible", Vm.StockCountVariances.Count == 0);
                builder.AddComponentParameter(365, "Title", "لا فرقَ بين المعدود والمسجَّل");
                builder.AddComponentParameter(366, "Detail", "وهذا يعني أحدَ أمرين: لا جردَ في المدّة، أو أنّ كلَّ جردٍ أُقفل مطابقًا. تحقّق من قائمة الجرد نفسها.");
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                break;

            // Data integrity tab: a summary line, check and repair buttons, an optional
            // manual-pass result, a findings table with an optional truncation warning, and a
            // table of recent checks.
            case 5:
                builder.OpenElement(367, "div");
                builder.AddAttribute(368, "class", "col rep-tab");
                builder.OpenElement(369, "div");
                builder.AddAttribute(370, "class", "bold");
                builder.AddContent(371, Vm.IntegritySummaryAr);
                builder.CloseElement();
                builder.AddMarkupContent(372, "\r\n                    ");
                builder.OpenElement(373, "div");
                builder.AddAttribute(374, "class", "row");
                builder.OpenComponent<Btn>(375);
                builder.AddComponentParameter(376, "Text", "افحص الآن");
                // The two buttons bind to separate commands: RunIntegrityCheckCommand for checking
                // alone and RunIntegrityRepairCommand for checking with repair. The view adds no
                // confirmation of its own before either runs.
                builder.AddComponentParameter(377, "Command", Vm.RunIntegrityCheckCommand);
                builder.AddComponentParameter(378, "Class", "rep-wide-btn");
                builder.AddComponentParameter(379, "tabindex", "-1");
                builder.CloseComponent();
                builder.AddMarkupContent(380, "\r\n                        ");
                builder.OpenComponent<Btn>(381);
                builder.AddComponentParameter(382, "Text", "افحص وأصلح");
                builder.AddComponentParameter(383, "Command", Vm.RunIntegrityRepairCommand);
                builder.AddComponentParameter(384, "Class", "rep-wide-btn");
                builder.AddComponentParameter(385, "tabindex", "-1");
                builder.CloseComponent();
                builder.CloseElement();
                // The manual-pass result div is drawn only when ManualPassResultAr has text.
                if (!string.IsNullOrEmpty(Vm.ManualPassResultAr))
                {
                    builder.OpenElement(386, "div");
                    builder.AddContent(387, Vm.ManualPassResultAr);
                    builder.CloseElement();
                }
                builder.AddMarkupContent(388, "<div class=\"bold rep-sub\">فحوصات بها فروقات</div>\r\n                    ");
                builder.OpenElement(389, "div");
                builder.AddAttribute(390, "class", "table-wrap rep-list");
                builder.AddAttribute(391, "style", "max-height:240px");
                builder.OpenElement(392, "table");
                builder.AddAttribute(393, "class", "care-table");
                // Six static header columns for findings, matching the six cells per finding
                // below.
                builder.AddMarkupContent(394, "<thead><tr><th class=\"num\" style=\"width:150px\">الوقت</th>\r\n                                    <th style=\"width:170px\">الفحص</th>\r\n                                    <th style=\"width:110px\">المصدر</th>\r\n                                    <th style=\"width:90px\">النتيجة</th>\r\n                                    <th class=\"num\" style=\"width:110px\">عدد الفروقات</th>\r\n                                    <th style=\"width:360px\">التفصيل</th></tr></thead>\r\n                            ");
                builder.OpenElement(395, "tbody");
                // Findings and recent checks both use IntegrityCheckLine. This table shows
                // discrepancy counts and details, while the lower table shows rows checked
                // instead.
                foreach (IntegrityCheckLine finding in Vm.IntegrityFindings)
                {
                    builder.OpenElement(396, "tr");
                    builder.SetKey(finding);
                    builder.OpenElement(397, "td");
                    builder.AddAttribute(398, "class", "num");
                    builder.AddContent(399, finding.WhenText);
                    builder.CloseElement();
                    builder.AddMarkupContent(400, "\r\n                                        ");
                    builder.OpenElement(401, "td");
                    builder.AddContent(402, finding.CheckTypeAr);
                    builder.CloseElement();
                    builder.AddMarkupContent(403, "\r\n                                        ");
                    builder.OpenElement(404, "td");
                    builder.AddContent(405, finding.TriggerAr);
                    builder.CloseElement();
                    builder.AddMarkupContent(406, "\r\n                                        ");
                    builder.OpenElement(407, "td");
                    builder.AddContent(408, finding.ResultAr);
                    builder.CloseElement();
                    builder.AddMarkupContent(409, "\r\n                                        ");
                    builder.OpenElement(410, "td");
                    builder.AddAttribute(411, "class", "num");
                    builder.AddContent(412, finding.DiscrepanciesText);
                    builder.CloseElement();
                    builder.AddMarkupContent(413, "\r\n                                        ");
                    builder.OpenElement(414, "td");
                    builder.OpenElement(415, "div");
                    builder.AddAttribute(416, "class", "ltr ellipsis rep-detail");
                    // The same DetailText is set as the title attribute and as the div's content.
                    // The full text is therefore available as the element's tooltip even when the
                    // cell's styling shortens what is visible.
                    builder.AddAttribute(417, "title", finding.DetailText);
                    builder.AddContent(418, finding.DetailText);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(419, "\r\n                        ");
                builder.OpenComponent<CareStateBlock>(420);
                // Visible only when IntegrityFindings is empty.
                builder.AddComponentParameter(421, "Visible", Vm.IntegrityFindings.Count == 0);
                builder.AddComponentParameter(422, "Title", "لا فرقَ وجده فحصُ السلامة");
                builder.AddComponentParameter(423, "Detail", "يقارن الفحصُ الأرصدةَ بحركاتها صفًّا صفًّا. خلوُّ القائمة بعد فحصٍ تامٍّ يعني أنّ الدفاترَ تطابق نفسَها.");
                builder.CloseComponent();
                builder.CloseElement();
                // The truncation warning sits after the findings block and is drawn only when
                // IntegrityTruncatedAr has text.
                if (!string.IsNullOrEmpty(Vm.IntegrityTruncatedAr))
                {
                    builder.OpenElement(424, "div");
                    builder.AddAttribute(425, "class", "warn-text");
                    builder.AddContent(426, Vm.IntegrityTruncatedAr);
                    builder.CloseElement();
                }
                builder.AddMarkupContent(427, "<div class=\"bold rep-sub\">آخر الفحوصات</div>\r\n                    ");
                builder.OpenElement(428, "div");
                builder.AddAttribute(429, "class", "table-wrap rep-list");
                builder.AddAttribute(430, "style", "max-height:240px");
                builder.OpenElement(431, "table");
                builder.AddAttribute(432, "class", "care-table");
                // Five static header columns for the recent-checks table, matching the five cells
                // per check below.
                builder.AddMarkupContent(433, "<thead><tr><th class=\"num\" style=\"width:150px\">الوقت</th>\r\n                                    <th style=\"width:170px\">الفحص</th>\r\n                                    <th style=\"width:110px\">المصدر</th>\r\n                                    <th style=\"width:90px\">النتيجة</th>\r\n                                    <th class=\"num\" style=\"width:120px\">صفوف مفحوصة</th></tr></thead>\r\n                            ");
                builder.OpenElement(434, "tbody");
                // Each recent check shows its time, type, trigger, result and number of rows
                // checked.
                foreach (IntegrityCheckLine check in Vm.IntegrityChecks)
                {
                    builder.OpenElement(435, "tr");
                    builder.SetKey(check);
                    builder.OpenElement(436, "td");
                    builder.AddAttribute(437, "class", "num");
                    builder.AddContent(438, check.WhenText);
                    builder.CloseElement();
                    builder.AddMarkupContent(439, "\r\n                                        ");
                    builder.OpenElement(440, "td");
                    builder.AddContent(441, check.CheckTypeAr);
                    builder.CloseElement();
                    builder.AddMarkupContent(442, "\r\n                                        ");
                    builder.OpenElement(443, "td");
                    builder.AddContent(444, check.TriggerAr);
                    builder.CloseElement();
                    builder.AddMarkupContent(445, "\r\n                                        ");
                    builder.OpenElement(446, "td");
                    builder.AddContent(447, check.ResultAr);
                    builder.CloseElement();
                    builder.AddMarkupContent(448, "\r\n                                        ");
                    builder.OpenElement(449, "td");
                    builder.AddAttribute(450, "class", "num");
                    builder.AddContent(451, check.RowsCheckedText);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(452, "\r\n                        ");
                builder.OpenComponent<CareStateBlock>(453);
                // Visible only when IntegrityChecks is empty. Its text points the user to the
                // check-now button above.
                builder.AddComponentParameter(454, "Visible", Vm.IntegrityChecks.Count == 0);
                builder.AddComponentParameter(455, "Title", "لم يُشغَّل فحصُ سلامةٍ بعد");
                builder.AddComponentParameter(456, "Detail", "اضغط «افحص الآن» فيُقيَّد وقتُ الفحص ومصدرُه ونتيجتُه وعددُ الصفوف التي مرّ عليها.");
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                break;

            // Theft-protection tab: a weighed-signals line, an optional unmeasured-signals
            // warning, a descriptive text line from the view model and a table of staff scores.
            case 6:
                builder.OpenElement(457, "div");
                builder.AddAttribute(458, "class", "col rep-tab");
                builder.OpenElement(459, "div");
                builder.AddAttribute(460, "class", "bold");
                // WeighedSignalsAr is always drawn, while UnmeasuredSignalsAr below appears only
                // when it has text.
                builder.AddContent(461, Vm.WeighedSignalsAr);
                builder.CloseElement();
                if (!string.IsNullOrEmpty(Vm.UnmeasuredSignalsAr))
                {
                    builder.OpenElement(462, "div");
                    builder.AddAttribute(463, "class", "warn-text");
                    builder.AddContent(464, Vm.UnmeasuredSignalsAr);
                    builder.CloseElement();
                }
                builder.OpenElement(465, "div");
                builder.AddAttribute(466, "class", "muted");
                builder.AddContent(467, Vm.TheftContractAr);
                builder.CloseElement();
                builder.AddMarkupContent(468, "\r\n                    ");
                builder.OpenElement(469, "div");
                builder.AddAttribute(470, "class", "table-wrap rep-list");
                // This wrapper allows up to 420 pixels of height, taller than the other tables on
                // this screen, and keeps a 140-pixel minimum.
                builder.AddAttribute(471, "style", "min-height:140px;max-height:420px");
                builder.OpenElement(472, "table");
                builder.AddAttribute(473, "class", "care-table");
                builder.AddMarkupContent(474, "<thead><tr><th style=\"width:180px\">الموظف</th>\r\n                                    <th style=\"width:150px\">المستوى</th>\r\n                                    <th class=\"num\" style=\"width:80px\">النقاط</th>\r\n                                    <th style=\"width:420px\">الإشارات</th></tr></thead>\r\n                            ");
                builder.OpenElement(475, "tbody");
                // One row per staff member, in the order StaffSuspicion yields them. Level, score
                // and signals are all text supplied on each line.
                foreach (StaffSuspicionLine staff in Vm.StaffSuspicion)
                {
                    builder.OpenElement(476, "tr");
                    builder.SetKey(staff);
                    builder.OpenElement(477, "td");
                    builder.AddContent(478, staff.StaffNameAr);
                    builder.CloseElement();
                    builder.AddMarkupContent(479, "\r\n                                        ");
                    builder.OpenElement(480, "td");
                    builder.AddContent(481, staff.LevelAr);
                    builder.CloseElement();
                    builder.AddMarkupContent(482, "\r\n                                        ");
                    builder.OpenElement(483, "td");
                    builder.AddAttribute(484, "class", "num");
                    builder.AddContent(485, staff.ScoreText);
                    builder.CloseElement();
                    builder.AddMarkupContent(486, "\r\n                                        ");
                    builder.OpenElement(487, "td");
                    builder.AddContent(488, staff.SignalsAr);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(489, "\r\n                        ");
                builder.OpenComponent<CareStateBlock>(490);
                // Visible only when StaffSuspicion is empty.
                builder.AddComponentParameter(491, "Visible", Vm.StaffSuspicion.Count == 0);
                builder.AddComponentParameter(492, "Title", "لا إشارةَ على أحد");
                builder.AddComponentParameter(493, "Detail", "تُجمَع الإشاراتُ من الإلغاءات والخصومات وفروقِ العدّ. خلوُّها يعني أنّ شيئًا لم يبلغ حدَّ الإشارة.");
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                break;

            // Controlled-drug register tab, with its own year and month inputs and load button,
            // separate from the header's date range.
            case 7:
                builder.OpenElement(494, "div");
                builder.AddAttribute(495, "class", "col rep-tab");
                builder.OpenElement(496, "div");
                builder.AddAttribute(497, "class", "row wrap");
                builder.AddMarkupContent(498, "<label for=\"rep-reg-year\">السنة</label>\r\n                        ");
                builder.OpenElement(499, "input");
                builder.AddAttribute(500, "id", "rep-reg-year");
                builder.AddAttribute(501, "class", "ltr compact rep-year");
                builder.AddAttribute(502, "inputmode", "numeric");
                // The year is an int on the view model, formatted with the invariant culture so
                // the box shows plain digits.
                builder.AddAttribute(503, "value", Vm.RegisterYear.ToString(CultureInfo.InvariantCulture));
                builder.AddAttribute(504, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    e => SetInt(e, v => Vm.RegisterYear = v)));
                builder.CloseElement();
                builder.AddMarkupContent(505, "\r\n                        ");
                builder.AddMarkupContent(506, "<label for=\"rep-reg-month\" class=\"rep-gap\">الشهر</label>\r\n                        ");
                builder.OpenElement(507, "input");
                builder.AddAttribute(508, "id", "rep-reg-month");
                builder.AddAttribute(509, "class", "ltr compact rep-month");
                builder.AddAttribute(510, "inputmode", "numeric");
                // Same int binding as the year, for RegisterMonth.
                builder.AddAttribute(511, "value", Vm.RegisterMonth.ToString(CultureInfo.InvariantCulture));
                builder.AddAttribute(512, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    e => SetInt(e, v => Vm.RegisterMonth = v)));
                builder.CloseElement();
                builder.AddMarkupContent(513, "\r\n                        ");
                builder.OpenComponent<Btn>(514);
                builder.AddComponentParameter(515, "Text", "اعرض السجلّ");
                // This button uses LoadControlledRegisterCommand, not the header's LoadCommand, so
                // changing the year or month has no effect until this command runs.
                builder.AddComponentParameter(516, "Command", Vm.LoadControlledRegisterCommand);
                builder.AddComponentParameter(517, "Class", "compact rep-gap");
                builder.CloseComponent();
                builder.CloseElement();
                // The caveat text is drawn only when ControlledRegisterCaveatAr has text.
                if (!string.IsNullOrEmpty(Vm.ControlledRegisterCaveatAr))
                {
                    builder.OpenElement(518, "div");
                    builder.AddAttribute(519, "class", "muted");
                    builder.AddContent(520, Vm.ControlledRegisterCaveatAr);
                    builder.CloseElement();
                }
                builder.OpenElement(521, "div");
                builder.AddAttribute(522, "class", "table-wrap rep-list");
                builder.OpenElement(523, "table");
                builder.AddAttribute(524, "class", "care-table");
                // Eight static header columns matching the eight cells per dispense below,
                // including the patient name, phone and prescription number.
                builder.AddMarkupContent(525, "<thead><tr><th class=\"num\" style=\"width:140px\">وقت الصرف</th>\r\n                                    <th style=\"width:220px\">الدواء</th>\r\n                                    <th style=\"width:110px\">الكمية</th>\r\n                                    <th class=\"num\" style=\"width:120px\">الدفعة</th>\r\n                                    <th style=\"width:170px\">المريض</th>\r\n                                    <th class=\"num\" style=\"width:120px\">الهاتف</th>\r\n                                    <th class=\"num\" style=\"width:120px\">رقم الوصفة</th>\r\n                                    <th style=\"width:170px\">الصيدلانيّ الصارف</th></tr></thead>\r\n                            ");
                builder.OpenElement(526, "tbody");
                // One row per dispense in ControlledRegisterRows. Each cell shows the line's text
                // as given, including the patient contact fields.
                foreach (ControlledRegisterLine dispense in Vm.ControlledRegisterRows)
                {
                    builder.OpenElement(527, "tr");
                    builder.SetKey(dispense);
                    builder.OpenElement(528, "td");
                    builder.AddAttribute(529, "class", "num");
                    builder.AddContent(530, dispense.WhenLocal);
                    builder.CloseElement();
                    builder.AddMarkupContent(531, "\r\n                                        ");
                    builder.OpenElement(532, "td");
                    builder.AddContent(533, dispense.ItemNameAr);
                    builder.CloseElement();
                    builder.AddMarkupContent(534, "\r\n                                        ");
                    builder.OpenElement(535, "td");
                    builder.AddContent(536, dispense.QuantityAr);
                    builder.CloseElement();
                    builder.AddMarkupContent(537, "\r\n                                        ");
                    builder.OpenElement(538, "td");
                    builder.AddAttribute(539, "class", "num");
                    builder.AddContent(540, dispense.BatchNumbers);
                    builder.CloseElement();
                    builder.AddMarkupContent(541, "\r\n                                        ");
                    builder.OpenElement(542, "td");
                    builder.AddContent(543, dispense.PatientName);
                    builder.CloseElement();
                    builder.AddMarkupContent(544, "\r\n                                        ");
                    builder.OpenElement(545, "td");
                    builder.AddAttribute(546, "class", "num");
                    builder.AddContent(547, dispense.PatientPhone);
                    builder.CloseElement();
                    builder.AddMarkupContent(548, "\r\n                                        ");
                    builder.OpenElement(549, "td");
                    builder.AddAttribute(550, "class", "num");
                    builder.AddContent(551, dispense.PrescriptionNumber);
                    builder.CloseElement();
                    builder.AddMarkupContent(552, "\r\n                                        ");
                    builder.OpenElement(553, "td");
                    builder.AddContent(554, dispense.DispensedByName);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(555, "\r\n                        ");
                builder.OpenComponent<CareStateBlock>(556);
                // Visible only when ControlledRegisterRows is empty.
                builder.AddComponentParameter(557, "Visible", Vm.ControlledRegisterRows.Count == 0);
                builder.AddComponentParameter(558, "Title", "لا صرفَ مُقيَّدًا في هذا الشهر");
                builder.AddComponentParameter(559, "Detail", "يُقيَّد هنا كلُّ دواءٍ مراقَبٍ صُرِف بوصفة: وقتُه ودفعتُه ومريضُه ورقمُ وصفته.");
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                break;

            // Cases 8 through 12 each render a single child view and pass it a sub-model from Vm
            // as Model. The tab's content and behavior then live in that child component.
            case 8:
                builder.OpenComponent<LiveAnalyticsView>(560);
                builder.AddComponentParameter(561, "Model", Vm.LiveAnalytics);
                builder.CloseComponent();
                break;

            case 9:
                builder.OpenComponent<AuditLogView>(562);
                builder.AddComponentParameter(563, "Model", Vm.AuditLog);
                builder.CloseComponent();
                break;

            case 10:
                builder.OpenComponent<AttendanceRecordsView>(564);
                builder.AddComponentParameter(565, "Model", Vm.AttendanceRecords);
                builder.CloseComponent();
                break;

            case 11:
                builder.OpenComponent<PriceComparisonView>(566);
                builder.AddComponentParameter(567, "Model", Vm.PriceComparison);
                builder.CloseComponent();
                break;

            case 12:
                builder.OpenComponent<DocumentNumberingView>(568);
                builder.AddComponentParameter(569, "Model", Vm.DocumentNumbering);
                builder.CloseComponent();
                break;
        }

        // Closes the rep-body div that holds the tab strip and the selected tab's content.
        builder.CloseElement();
        builder.AddMarkupContent(570, "\r\n\r\n    ");
        // The error banner sits outside the body, so it is drawn on every tab. It always receives
        // ErrorMessageAr, and what it shows for empty text is up to CareBanner.
        builder.OpenComponent<CareBanner>(571);
        builder.AddComponentParameter(572, "Text", Vm.ErrorMessageAr);
        builder.CloseComponent();
        // Closes the screen's root div opened at the top of this method.
        builder.CloseElement();
    }

    /// <inheritdoc />
    protected override void OnViewModelSet()
    {
        // Only the two paged sub-models, TopSelling and Profitability, are passed to Watch. The
        // other sub-models reach their child views as Model parameters instead. Both are read from
        // Vm here, so Vm must be assigned when this runs.
        Watch(Vm.TopSelling);
        Watch(Vm.Profitability);
    }

    /// <summary>
    /// Turns a key reported by TabStrip back into a tab index and stores it. A key that does not
    /// parse leaves SelectedTabIndex unchanged.
    /// </summary>
    private void SelectTab(string key)
    {
        // NumberStyles.None accepts digits only: no sign, whitespace or separators. "5" gives 5,
        // while "-1", " 5" or an empty key fail and change nothing. Keys from Key always pass, and
        // no range check is made here, so an unknown index simply draws no case in the switch.
        if (int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out int index))
        {
            Vm.SelectedTabIndex = index;
        }
    }

    /// <summary>
    /// Parses an input event's text as an int and passes it to the setter only when parsing
    /// succeeds. The register year and month inputs use it, so their view-model values are always
    /// whole numbers.
    /// </summary>
    private static void SetInt(ChangeEventArgs e, Action<int> set)
    {
        // With NumberStyles.None and the invariant culture, "2024" gives 2024 and "0" gives 0.
        // Empty text, "-3", " 7", "2,024" or a null value fail. A value too big for int, such as
        // "99999999999", also makes TryParse return false, so the setter is never called for it.
        if (int.TryParse(e.Value?.ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out int value))
        {
            set(value);
        }
    }
}
