/*
 * Renders the screen for receiving goods from a supplier as a hand-built Blazor render tree over a
 * ReceivingViewModel. Each input writes its text into a VM property on every keystroke, and each
 * button hands a VM command to the Btn component. The view keeps only UI-side state: the clicked
 * table row, an in-flight upload flag and the path of a just-uploaded image. OnViewModelSet
 * installs two nullable delegates on the VM and Dispose clears them, so the VM's scan commands can
 * pull an image path from this view without knowing about it. An uploaded invoice image is copied
 * to a temp file, exposed to the VM only while ScanInvoiceCommand runs, and then deleted.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using AlsaNor.App;
using AlsaNor.Data.Inventory;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;
using AlsaNor.Ui.Screens.Stock;

namespace AlsaNor.Ui.Screens;

/// <summary>
/// Receiving goods from a supplier: the invoice header, the line entry form,
/// the list of added lines and the posting footer.
/// </summary>
public class ReceivingView : VmView<ReceivingViewModel>
{
    /// <summary>
    /// The largest invoice image accepted from the browser (30 MB). The file is
    /// read once and discarded.
    /// </summary>
    private const long MaxImageBytes = 30L * 1024 * 1024;

    /// <summary>
    /// Assigned in OnInitialized, which Blazor runs before the first render and so before any event
    /// handler here can log.
    /// </summary>
    private ILogger _logger = null!;
    /// <summary>
    /// The row the user last clicked. It is compared by reference against the entries of Vm.Lines,
    /// so a row is highlighted only while that same instance is still listed. It is also passed as
    /// the remove button's parameter, and null means no row is selected.
    /// </summary>
    private KeyedReceivingLine? _selectedLine;

    /// <summary>
    /// The image the browser just uploaded, ready for
    /// <c>ReceivingViewModel.ScanInvoiceCommand</c> to claim through the VM's
    /// <c>PickInvoiceImage</c> hook.
    /// </summary>
    private string? _uploadedImage;

    /// <summary>
    /// Stays true while OnInvoiceImagePicked copies and scans a file. It feeds scanBlocked, which
    /// disables the picker, and it makes a second change event that arrives meanwhile return early.
    /// </summary>
    private bool _uploading;

    /// <summary>
    /// Supplied by an ancestor component when one cascades it; otherwise it stays null, and
    /// OnAfterRenderAsync treats that as a first visit.
    /// </summary>
    [CascadingParameter]
    private InventoryTabMemory? Memory { get; set; }

    [Inject]
    private ILoggerFactory LoggerFactory { get; set; } = null!;

    /// <summary>
    /// Sequence numbers are fixed literals per source position, and Blazor's diff matches frames
    /// between renders by them. Each loop reuses the same numbers on every pass and relies on
    /// SetKey to tell items apart. A new element needs its own number rather than a renumbering of
    /// the existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rcv");

        // This scroll container holds the scan bar, header, line form and lines table. The footer
        // is opened after it closes, so the footer sits outside the scrolling area but inside the
        // outer div.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "rcv-scroll");
        builder.AddMarkupContent(4, "<h1 class=\"h-screen rcv-title\">استلام بضاعة من مورّد</h1>");

        // Reading a purchase list from an image.
        if (Vm.CanScanInvoice)
        {
            // The picker is blocked when the base class's Can check fails for the scan command
            // with a null parameter, or while an upload is still in flight.
            bool scanBlocked = !Can(Vm.ScanInvoiceCommand, null) || _uploading;

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "row wrap rcv-scanbar");

            builder.OpenElement(7, "label");
            // When not blocked, the concatenation appends null, which leaves the class as "btn
            // rcv-w180 " with no disabled styling.
            builder.AddAttribute(8, "class", "btn rcv-w180 " + (scanBlocked ? "disabled" : null));
            builder.AddAttribute(9, "aria-disabled", scanBlocked);
            builder.AddMarkupContent(10, "<span>اقرأ قائمة من صورة</span>\r\n                    ");
            // The InputFile sits inside the label, so clicking the label text opens the file
            // chooser; with disabled set, no change event can start a second upload.
            builder.OpenComponent<InputFile>(11);
            builder.AddComponentParameter(12, "class", "rcv-file");
            builder.AddComponentParameter(13, "accept", ".jpg,.jpeg,.png,.bmp,image/jpeg,image/png,image/bmp");
            builder.AddComponentParameter(14, "disabled", scanBlocked);
            // Each file choice runs OnInvoiceImagePicked, which does the copy, the scan and the
            // cleanup.
            builder.AddComponentParameter(15, "OnChange",
                EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnInvoiceImagePicked));
            builder.CloseComponent();
            builder.CloseElement();

            // The camera button is rendered only when the VM reports that it can photograph, and
            // its enabled state comes from the command itself.
            if (Vm.CanPhotographInvoice)
            {
                builder.OpenComponent<Btn>(16);
                builder.AddComponentParameter(17, "Text", "صوّر بالكاميرا");
                builder.AddComponentParameter(18, "Command", Vm.PhotographInvoiceCommand);
                builder.AddComponentParameter(19, "Class", "rcv-w160");
                builder.CloseComponent();
            }

            builder.OpenComponent<Btn>(20);
            builder.AddComponentParameter(21, "Text", "السطر التالي");
            builder.AddComponentParameter(22, "Command", Vm.TakeNextScannedLineCommand);
            builder.AddComponentParameter(23, "Class", "rcv-w140");
            builder.CloseComponent();

            // This notice and the following one are shown only when non-empty, so a null or empty
            // string removes the span entirely.
            if (!string.IsNullOrEmpty(Vm.ScanConversionNoticeAr))
            {
                builder.OpenElement(24, "span");
                builder.AddAttribute(25, "class", "muted rcv-conv");
                builder.AddContent(26, Vm.ScanConversionNoticeAr);
                builder.CloseElement();
            }

            if (!string.IsNullOrEmpty(Vm.ScanNoticeAr))
            {
                builder.OpenElement(27, "span");
                builder.AddAttribute(28, "class", "muted rcv-notice");
                builder.AddContent(29, Vm.ScanNoticeAr);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // Invoice header: supplier, invoice number, invoice date.
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "grid-3 rcv-headrow");

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "col gap-4");
        builder.AddMarkupContent(34, "<label class=\"stk-label\" for=\"rcv-supplier\">المورّد</label>\r\n                ");
        builder.OpenElement(35, "select");
        builder.AddAttribute(36, "id", "rcv-supplier");
        // The value is the selected supplier's id as a string, or empty when none is chosen. An
        // empty value matches the blank first option, so a cleared selection shows the empty
        // entry.
        builder.AddAttribute(37, "value", Vm.SelectedSupplier?.SupplierId.ToString() ?? string.Empty);
        // The change handler maps the chosen string back to a SupplierChoice row instead of
        // binding the object directly.
        builder.AddAttribute(38, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PickSupplier));
        builder.OpenElement(39, "option");
        // This blank option has an empty value. Picking it sends an empty key to PickSupplier,
        // which matches no supplier and sets the selection to null.
        builder.AddAttribute(40, "value");
        builder.CloseElement();
        foreach (SupplierChoice supplier in Vm.Suppliers)
        {
            builder.OpenElement(41, "option");
            builder.AddAttribute(42, "value", supplier.SupplierId);
            // Keying by supplier id keeps each option element tied to its supplier when the list
            // changes. Blazor throws when a key repeats among siblings, so the ids in Vm.Suppliers
            // must be unique.
            builder.SetKey(supplier.SupplierId);
            builder.AddContent(43, supplier.NameAr);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(44, "\r\n            ");

        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "col gap-4");
        builder.AddMarkupContent(47, "<label class=\"stk-label\" for=\"rcv-invno\">رقم فاتورة المورّد</label>\r\n                ");
        builder.OpenElement(48, "input");
        builder.AddAttribute(49, "id", "rcv-invno");
        builder.AddAttribute(50, "class", "ltr");
        builder.AddAttribute(51, "value", Vm.SupplierInvoiceNo);
        // Text turns a null event value into an empty string, so the VM's text properties receive
        // empty text rather than null from these inputs.
        builder.AddAttribute(52, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.SupplierInvoiceNo = Text(e)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(53, "\r\n            ");

        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "col gap-4");
        builder.AddMarkupContent(56, "<label class=\"stk-label\" for=\"rcv-invdate\">تاريخ الفاتورة (<span class=\"ltr\">2027-12-31</span>)</label>\r\n                ");
        builder.OpenElement(57, "input");
        builder.AddAttribute(58, "id", "rcv-invdate");
        builder.AddAttribute(59, "class", "ltr");
        builder.AddAttribute(60, "value", Vm.InvoiceDateText);
        builder.AddAttribute(61, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.InvoiceDateText = Text(e)));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(62, "\r\n\r\n        ");

        // Line entry.
        builder.OpenElement(63, "div");
        // The line form holds item lookup, new-item fields, notices, batch and quantity fields,
        // and the add button, in that order.
        builder.AddAttribute(64, "class", "rcv-line");

        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "rcv-find");
        builder.AddMarkupContent(67, "<label class=\"stk-label\" for=\"rcv-query\">الصنف (الاسم أو الباركود)</label>\r\n                <span></span>\r\n                ");
        builder.AddMarkupContent(68, "<label class=\"stk-label\" for=\"rcv-matches\">النتائج</label>\r\n                ");
        builder.OpenElement(69, "input");
        builder.AddAttribute(70, "id", "rcv-query");
        builder.AddAttribute(71, "value", Vm.ItemQuery);
        builder.AddAttribute(72, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.ItemQuery = Text(e)));
        // The browser's text is taken first, so a late render does not undo a scanner's fast typing.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(73, "\r\n                ");

        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "class", "row");
        builder.OpenComponent<Btn>(76);
        builder.AddComponentParameter(77, "Text", "بحث");
        builder.AddComponentParameter(78, "Command", Vm.FindItemCommand);
        builder.AddComponentParameter(79, "Class", "rcv-w96");
        builder.CloseComponent();
        builder.AddMarkupContent(80, "\r\n                    ");
        builder.OpenComponent<Btn>(81);
        builder.AddComponentParameter(82, "Text", "صنف جديد");
        builder.AddComponentParameter(83, "Command", Vm.CreateItemCommand);
        builder.AddComponentParameter(84, "Class", "rcv-w110");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(85, "\r\n                ");

        builder.OpenElement(86, "select");
        builder.AddAttribute(87, "id", "rcv-matches");
        // This uses the same id-as-string scheme as the supplier select, with the empty value
        // standing for no item.
        builder.AddAttribute(88, "value", Vm.SelectedItem?.ItemId.ToString() ?? string.Empty);
        builder.AddAttribute(89, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PickItem));
        builder.OpenElement(90, "option");
        builder.AddAttribute(91, "value");
        builder.CloseElement();

        // The chosen item stays selectable even when the current search no longer lists it.
        ItemCard? chosen = Vm.SelectedItem;
        // Example: item 42 is chosen, and then a new search returns only items 7 and 9. Option 42
        // is still rendered before them, so the select keeps showing 42 instead of falling back to
        // blank.
        if (chosen is not null && !Vm.Matches.Any(m => m.ItemId == chosen.ItemId))
        {
            // This extra option has no key, unlike the loop's options, because it appears only
            // when the item is missing from Matches and so cannot collide with them.
            builder.OpenElement(92, "option");
            builder.AddAttribute(93, "value", chosen.ItemId);
            builder.AddContent(94, chosen.NameAr);
            builder.CloseElement();
        }

        foreach (ItemCard item in Vm.Matches)
        {
            builder.OpenElement(95, "option");
            builder.AddAttribute(96, "value", item.ItemId);
            // Keys by item id for the same reason as the supplier options, so each ItemId in
            // Matches must be unique.
            builder.SetKey(item.ItemId);
            builder.AddContent(97, item.NameAr);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(98, "\r\n\r\n            ");

        builder.OpenElement(99, "div");
        builder.AddAttribute(100, "class", "row wrap rcv-newitem");
        builder.AddMarkupContent(101, "<label for=\"rcv-unit\">وحدة القياس</label>\r\n                ");
        builder.OpenElement(102, "input");
        builder.AddAttribute(103, "id", "rcv-unit");
        builder.AddAttribute(104, "class", "ltr rcv-w120");
        builder.AddAttribute(105, "value", Vm.NewItemBaseUnitCode);
        // The unit code and units-per-pack fields are stored on the VM as raw text; any parsing of
        // them happens in the VM's commands, not here.
        builder.AddAttribute(106, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.NewItemBaseUnitCode = Text(e)));
        builder.CloseElement();
        builder.AddMarkupContent(107, "\r\n                ");
        builder.AddMarkupContent(108, "<label for=\"rcv-perpack\" class=\"rcv-gap\">وحدات في العلبة</label>\r\n                ");
        builder.OpenElement(109, "input");
        builder.AddAttribute(110, "id", "rcv-perpack");
        builder.AddAttribute(111, "class", "ltr rcv-w90");
        builder.AddAttribute(112, "inputmode", "numeric");
        builder.AddAttribute(113, "value", Vm.NewItemUnitsPerPackText);
        builder.AddAttribute(114, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.NewItemUnitsPerPackText = Text(e)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(115, "\r\n            ");

        builder.OpenElement(116, "div");
        builder.AddAttribute(117, "class", "muted");
        builder.AddContent(118, "«صنف جديد» يُنشئ بطاقةً بلا أسعار وغيرَ فعّالة: تُستلَم البضاعةُ وتُسجَّل، ولا تظهر في البيع حتّى يضع المالكُ السعرَ ويفعّلها من كارت الصنف.");
        builder.CloseElement();

        // Each of these three notices renders only when its text is non-empty. They differ only in
        // style class: danger, info and warning.
        if (!string.IsNullOrEmpty(Vm.LasaWarningAr))
        {
            builder.OpenElement(119, "div");
            builder.AddAttribute(120, "class", "danger-text bold");
            builder.AddContent(121, Vm.LasaWarningAr);
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(Vm.DidYouMeanAr))
        {
            builder.OpenElement(122, "div");
            builder.AddAttribute(123, "class", "info-text");
            builder.AddContent(124, Vm.DidYouMeanAr);
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(Vm.SoundAlikeNoticeAr))
        {
            builder.OpenElement(125, "div");
            builder.AddAttribute(126, "class", "warn-text");
            builder.AddContent(127, Vm.SoundAlikeNoticeAr);
            builder.CloseElement();
        }

        builder.OpenElement(128, "div");
        builder.AddAttribute(129, "class", "rcv-fields");

        builder.OpenElement(130, "div");
        builder.AddAttribute(131, "class", "col gap-4");
        builder.AddMarkupContent(132, "<label class=\"stk-label\" for=\"rcv-batch\">رقم الدفعة</label>\r\n                    ");
        builder.OpenElement(133, "input");
        builder.AddAttribute(134, "id", "rcv-batch");
        builder.AddAttribute(135, "class", "ltr");
        // The cost, price and discount fields likewise pass raw text to the VM; the labels give
        // the expected units, but nothing here checks them.
        builder.AddAttribute(136, "value", Vm.BatchNo);
        builder.AddAttribute(137, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.BatchNo = Text(e)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(138, "\r\n                ");

        builder.OpenElement(139, "div");
        builder.AddAttribute(140, "class", "col gap-4");
        builder.AddMarkupContent(141, "<label class=\"stk-label\" for=\"rcv-expiry\">الصلاحية (<span class=\"ltr\">2027-12</span> أو <span class=\"ltr\">2027-12-31</span>)</label>\r\n                    ");
        builder.OpenElement(142, "input");
        builder.AddAttribute(143, "id", "rcv-expiry");
        builder.AddAttribute(144, "class", "ltr");
        builder.AddAttribute(145, "value", Vm.ExpiryText);
        builder.AddAttribute(146, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.ExpiryText = Text(e)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(147, "\r\n                ");

        builder.OpenElement(148, "div");
        builder.AddAttribute(149, "class", "col gap-4");
        builder.AddMarkupContent(150, "<label class=\"stk-label\" for=\"rcv-qty\">الكمية (وحدات)</label>\r\n                    ");
        builder.OpenElement(151, "input");
        builder.AddAttribute(152, "id", "rcv-qty");
        builder.AddAttribute(153, "class", "ltr");
        builder.AddAttribute(154, "inputmode", "numeric");
        builder.AddAttribute(155, "value", Vm.QtyText);
        builder.AddAttribute(156, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.QtyText = Text(e)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(157, "\r\n                ");

        builder.OpenElement(158, "div");
        builder.AddAttribute(159, "class", "col gap-4");
        builder.AddMarkupContent(160, "<label class=\"stk-label\" for=\"rcv-bonus\">المجّان (وحدات)</label>\r\n                    ");
        builder.OpenElement(161, "input");
        builder.AddAttribute(162, "id", "rcv-bonus");
        builder.AddAttribute(163, "class", "ltr");
        builder.AddAttribute(164, "inputmode", "numeric");
        builder.AddAttribute(165, "value", Vm.BonusQtyText);
        builder.AddAttribute(166, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.BonusQtyText = Text(e)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(167, "\r\n\r\n                ");

        builder.OpenElement(168, "div");
        builder.AddAttribute(169, "class", "col gap-4");
        builder.AddMarkupContent(170, "<label class=\"stk-label\" for=\"rcv-cost\">كلفة الوحدة (فلس)</label>\r\n                    ");
        builder.OpenElement(171, "input");
        builder.AddAttribute(172, "id", "rcv-cost");
        builder.AddAttribute(173, "class", "ltr");
        builder.AddAttribute(174, "inputmode", "numeric");
        builder.AddAttribute(175, "value", Vm.UnitCostText);
        builder.AddAttribute(176, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.UnitCostText = Text(e)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(177, "\r\n                ");

        builder.OpenElement(178, "div");
        builder.AddAttribute(179, "class", "col gap-4");
        builder.AddMarkupContent(180, "<label class=\"stk-label\" for=\"rcv-price\">سعر البيع (دينار)</label>\r\n                    ");
        builder.OpenElement(181, "input");
        builder.AddAttribute(182, "id", "rcv-price");
        builder.AddAttribute(183, "class", "ltr");
        builder.AddAttribute(184, "inputmode", "numeric");
        builder.AddAttribute(185, "value", Vm.SalePriceText);
        builder.AddAttribute(186, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.SalePriceText = Text(e)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(187, "\r\n                ");

        builder.OpenElement(188, "div");
        builder.AddAttribute(189, "class", "col gap-4");
        builder.AddMarkupContent(190, "<label class=\"stk-label\" for=\"rcv-linedisc\">خصم السطر (دينار)</label>\r\n                    ");
        builder.OpenElement(191, "input");
        builder.AddAttribute(192, "id", "rcv-linedisc");
        builder.AddAttribute(193, "class", "ltr");
        builder.AddAttribute(194, "inputmode", "numeric");
        builder.AddAttribute(195, "value", Vm.LineDiscountText);
        builder.AddAttribute(196, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.LineDiscountText = Text(e)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(197, "\r\n                <span></span>\r\n\r\n                ");

        builder.OpenElement(198, "div");
        builder.AddAttribute(199, "class", "col gap-4 rcv-span2");
        builder.AddMarkupContent(200, "<label class=\"stk-label\" for=\"rcv-location\">الموقع (رفّ) — يُترك فارغًا للموقع المعتاد</label>\r\n                    ");
        builder.OpenElement(201, "input");
        builder.AddAttribute(202, "id", "rcv-location");
        builder.AddAttribute(203, "value", Vm.LocationCodeEntry);
        builder.AddAttribute(204, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.LocationCodeEntry = Text(e)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(205, "\r\n                <span></span>\r\n                ");

        builder.OpenElement(206, "div");
        builder.AddAttribute(207, "class", "rcv-add");
        builder.OpenComponent<Btn>(208);
        builder.AddComponentParameter(209, "Text", "إضافة السطر");
        // Adding a line is left wholly to the VM command, which reads the field properties set
        // above.
        builder.AddComponentParameter(210, "Command", Vm.AddLineCommand);
        builder.AddComponentParameter(211, "Class", "rcv-w120");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(212, "\r\n\r\n        ");

        // Lines already added to the invoice.
        builder.OpenElement(213, "div");
        builder.AddAttribute(214, "class", "table-wrap rcv-lines");
        builder.OpenElement(215, "table");
        builder.AddAttribute(216, "class", "care-table");
        builder.AddMarkupContent(217, "<thead><tr><th style=\"min-width:240px\">الصنف</th>\r\n                        <th style=\"min-width:120px\">الدفعة</th>\r\n                        <th style=\"min-width:130px\">الصلاحية</th>\r\n                        <th style=\"min-width:160px\">الكمية</th>\r\n                        <th style=\"min-width:150px\">كلفة الوحدة (فلس)</th>\r\n                        <th style=\"min-width:150px\">الموقع</th></tr></thead>\r\n                ");
        builder.OpenElement(218, "tbody");
        // Rows are rendered in Vm.Lines order without SetKey, so Blazor matches rows by position
        // when lines are added or removed.
        foreach (KeyedReceivingLine line in Vm.Lines)
        {
            builder.OpenElement(219, "tr");
            // The selected class is set by reference equality, so an equal-looking but different
            // line object is not highlighted.
            builder.AddAttribute(220, "class", "clickable " + (ReferenceEquals(line, _selectedLine) ? "selected" : null));
            // C# gives each foreach iteration a fresh variable, so each row's lambda captures its
            // own line. After the handler runs, Blazor re-renders, which updates both the
            // highlight and the remove button's parameter.
            builder.AddAttribute(221, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _selectedLine = line));
            builder.OpenElement(222, "td");
            builder.AddContent(223, line.ItemNameAr);
            builder.CloseElement();
            builder.AddMarkupContent(224, "\r\n                            ");
            builder.OpenElement(225, "td");
            builder.AddContent(226, line.Line.BatchNo);
            builder.CloseElement();
            builder.AddMarkupContent(227, "\r\n                            ");
            builder.OpenElement(228, "td");
            // ExpiryDate is written through AddContent, so it appears as its default string form
            // rather than in a chosen format.
            builder.AddContent(229, line.Line.ExpiryDate);
            builder.CloseElement();
            builder.AddMarkupContent(230, "\r\n                            ");
            builder.OpenElement(231, "td");
            builder.AddContent(232, line.QuantityText);
            builder.CloseElement();
            builder.AddMarkupContent(233, "\r\n                            ");
            builder.OpenElement(234, "td");
            builder.AddContent(235, line.UnitCostText);
            builder.CloseElement();
            builder.AddMarkupContent(236, "\r\n                            ");
            builder.OpenElement(237, "td");
            builder.AddContent(238, line.LocationText);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(239, "\r\n            ");

        builder.OpenComponent<CareStateBlock>(240);
        // The empty-state block stays in the tree at all times; only its Visible parameter changes
        // when the line count moves between zero and non-zero.
        builder.AddComponentParameter(241, "Visible", Vm.Lines.Count == 0);
        builder.AddComponentParameter(242, "Title", "لم يُضَف سطرٌ إلى هذه الفاتورة");
        builder.AddComponentParameter(243, "Detail", "أضف الأصنافَ بدفعتها وصلاحيّتها وموقعها، أو صوّر قائمةَ الشراء ليقرأها النظام ويعرضها عليك.");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(244, "\r\n\r\n    ");

        // Footer: invoice totals, notes and posting.
        builder.OpenElement(245, "div");
        // The footer is a sibling of the scroll container and holds the invoice-level inputs, the
        // remove and post buttons, the summary and the error banner.
        builder.AddAttribute(246, "class", "rcv-foot");

        builder.OpenElement(247, "div");
        builder.AddAttribute(248, "class", "rcv-foot-grid");
        builder.AddMarkupContent(249, "<label class=\"stk-label\" for=\"rcv-invdisc\">خصم الفاتورة (دينار)</label>\r\n            ");
        builder.AddMarkupContent(250, "<label class=\"stk-label\" for=\"rcv-charges\">مصاريف إضافية (دينار)</label>\r\n            ");
        builder.AddMarkupContent(251, "<label class=\"stk-label\" for=\"rcv-notes\">ملاحظات</label>\r\n            <span></span>\r\n            ");
        builder.OpenElement(252, "input");
        builder.AddAttribute(253, "id", "rcv-invdisc");
        builder.AddAttribute(254, "class", "ltr");
        builder.AddAttribute(255, "inputmode", "numeric");
        builder.AddAttribute(256, "value", Vm.InvoiceDiscountText);
        builder.AddAttribute(257, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.InvoiceDiscountText = Text(e)));
        builder.CloseElement();
        builder.AddMarkupContent(258, "\r\n            ");
        builder.OpenElement(259, "input");
        builder.AddAttribute(260, "id", "rcv-charges");
        builder.AddAttribute(261, "class", "ltr");
        builder.AddAttribute(262, "inputmode", "numeric");
        builder.AddAttribute(263, "value", Vm.OtherChargesText);
        builder.AddAttribute(264, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.OtherChargesText = Text(e)));
        builder.CloseElement();
        builder.AddMarkupContent(265, "\r\n            ");
        builder.OpenElement(266, "input");
        builder.AddAttribute(267, "id", "rcv-notes");
        builder.AddAttribute(268, "value", Vm.Notes);
        builder.AddAttribute(269, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.Notes = Text(e)));
        builder.CloseElement();
        builder.AddMarkupContent(270, "\r\n            ");

        builder.OpenElement(271, "div");
        builder.AddAttribute(272, "class", "row");
        builder.OpenComponent<Btn>(273);
        builder.AddComponentParameter(274, "Text", "حذف السطر المحدّد");
        builder.AddComponentParameter(275, "Command", Vm.RemoveLineCommand);
        // Removing passes the currently clicked row, possibly null, as the command parameter;
        // whether removal is allowed then is up to the command.
        builder.AddComponentParameter(276, "Parameter", _selectedLine);
        builder.AddComponentParameter(277, "Class", "rcv-w150");
        builder.CloseComponent();
        builder.AddMarkupContent(278, "\r\n                ");
        builder.OpenComponent<Btn>(279);
        builder.AddComponentParameter(280, "Kind", "primary");
        builder.AddComponentParameter(281, "Text", "ترحيل الفاتورة");
        builder.AddComponentParameter(282, "Command", Vm.PostCommand);
        builder.AddComponentParameter(283, "Class", "rcv-w150");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        // The summary block is rendered only when the VM supplies non-empty text.
        if (!string.IsNullOrEmpty(Vm.SummaryAr))
        {
            builder.OpenElement(284, "div");
            builder.AddAttribute(285, "class", "stk-summary");
            builder.AddContent(286, Vm.SummaryAr);
            builder.CloseElement();
        }

        // The banner is always in the tree and is given ErrorMessageAr as-is. OnInvoiceImagePicked
        // writes its failure message into that same property.
        builder.OpenComponent<CareBanner>(287);
        builder.AddComponentParameter(288, "Text", Vm.ErrorMessageAr);
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The logger uses a fixed category string rather than the type name.
    /// </summary>
    protected override void OnInitialized() => _logger = LoggerFactory.CreateLogger("AlsaNor.Ui.ReceivingView");

    /// <summary>
    /// Wires the view-owned seams the view model cannot reach: the uploaded image
    /// held in <see cref="OnInvoiceImagePicked"/>, and — desktop only — the
    /// on-device camera service. Both arrive through nullable delegates on the VM;
    /// the VM never references the Blazor component or the hardware service
    /// directly.
    /// </summary>
    protected override void OnViewModelSet()
    {
        // A method group whose Target is this instance; Dispose checks that target before clearing
        // the seam.
        Vm.PickInvoiceImage = TakeUploadedImage;

        // In a browser there is no on-device camera, so the seam stays null.
        Vm.CaptureInvoiceImage = Session.IsWeb ? null : CaptureInvoiceImage;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Memory is optional. When it is absent, FirstTime yields null and "!= false" is true, so
        // the list loads on every first render. When present, it loads only the first time this
        // tab shows receiving, so returning to the tab keeps the invoice in progress; an empty supplier list is
        // read again, so a supplier added on the suppliers tab can be chosen.
        if (firstRender && (Memory?.FirstTime("Receiving.Load") != false || Vm.Suppliers.Count == 0))
        {
            try
            {
                // The load runs after the first render, so the screen first appears with whatever
                // the VM already holds, and then fills in once the command completes.
                await Run(Vm.LoadCommand);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any failure except cancellation is logged and swallowed, so the screen stays
                // usable with the data it has; cancellation still propagates.
                _logger.LogWarning(ex, "The supplier list could not be read");
            }
        }
    }

    /// <summary>
    /// Hands the view model the image file the user just uploaded.
    /// </summary>
    /// <returns>The uploaded file's filesystem path; <see langword="null"/> when none.</returns>
    private string? TakeUploadedImage() => _uploadedImage;

    /// <summary>
    /// Photographs a supplier invoice through the <c>IInvoiceCamera</c> service
    /// the desktop application has plugged in. On a machine without a camera the
    /// service is absent and nothing is captured.
    /// </summary>
    /// <returns>The written image's filesystem path; <see langword="null"/> when there is no camera.</returns>
    private string? CaptureInvoiceImage()
    {
        // When the session holds no camera service, the method returns null without touching the
        // file system.
        IInvoiceCamera? camera = Session.Find<IInvoiceCamera>();
        if (camera is null)
            return null;

        // The camera writes into a scans folder of its own.
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AlsaNor",
            "scans");
        // Returns whatever path Capture yields under the per-user local application data folder.
        return camera.Capture(folder);
    }

    /// <summary>
    /// "Read a list from an image" — the picked photo is copied to a temporary
    /// file and handed to <c>ReceivingViewModel.ScanInvoiceCommand</c>; the copy
    /// is deleted afterwards.
    /// </summary>
    private async Task OnInvoiceImagePicked(InputFileChangeEventArgs e)
    {
        // Guards against a second change event while a previous upload is still being copied or
        // scanned.
        if (_uploading)
            return;

        _uploading = true;
        string? filePath = null;
        try
        {
            IBrowserFile file = e.File;

            // Keep only a plain image extension; anything else becomes .jpg.
            string extension = Path.GetExtension(file.Name).ToLowerInvariant();
            if (extension is not (".jpg" or ".jpeg" or ".png" or ".bmp"))
                extension = ".jpg";

            string folder = Path.Combine(Path.GetTempPath(), "care-invoice-uploads");
            // CreateDirectory has no effect when the folder already exists, so repeated uploads
            // can share it.
            Directory.CreateDirectory(folder);
            // A GUID in "N" format, which is 32 hex digits, gives each upload a distinct file
            // name. The client's file name never becomes part of the path beyond its extension.
            filePath = Path.Combine(folder, $"{Guid.NewGuid():N}{extension}");

            // OpenReadStream throws once the data exceeds MaxImageBytes. The catch below reports
            // that as a read failure, and finally still deletes the partly written file because
            // filePath is already set.
            await using (FileStream target = File.Create(filePath))
            await using (Stream source = file.OpenReadStream(MaxImageBytes))
                await source.CopyToAsync(target);

            // The path is published just before the scan command runs, so TakeUploadedImage
            // returns it only while that await is in progress.
            _uploadedImage = filePath;
            await Run(Vm.ScanInvoiceCommand);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The Arabic message goes to the VM's error property, which the CareBanner in the
            // footer displays.
            _logger.LogError(ex, "An uploaded invoice image could not be read");
            Vm.ErrorMessageAr = "تعذّرت قراءة الصورة. تأكّد من الملف وأعد المحاولة.";
        }
        finally
        {
            // Cleared first, so a later call through PickInvoiceImage gets null instead of the
            // path of a file that is about to be deleted.
            _uploadedImage = null;

            // The temporary copy of a supplier document never outlives its purpose.
            _uploading = false;
            // filePath stays null only when a step before naming the file failed, such as creating
            // the folder, and then there is nothing to delete.
            if (filePath is not null)
            {
                try
                {
                    // File.Delete does nothing when the file is already gone. I/O and permission
                    // errors are logged rather than rethrown, so they do not hide the outcome of
                    // the scan.
                    File.Delete(filePath);
                }
                catch (IOException ex)
                {
                    _logger.LogWarning(ex, "An uploaded invoice image could not be deleted");
                }
                catch (UnauthorizedAccessException ex)
                {
                    _logger.LogWarning(ex, "An uploaded invoice image could not be deleted");
                }
            }
        }
    }

    /// <summary>
    /// Converts a change event's value to a string; a null value becomes empty.
    /// </summary>
    private static string Text(ChangeEventArgs e) => e.Value?.ToString() ?? string.Empty;

    /// <summary>
    /// Resolves the chosen supplier back to the <see cref="SupplierChoice"/> row —
    /// the select's value is the supplier id as a string.
    /// </summary>
    private void PickSupplier(ChangeEventArgs e)
    {
        // An empty key or an unknown id matches no row, so FirstOrDefault sets SelectedSupplier to
        // null.
        string? key = Text(e);
        Vm.SelectedSupplier = Vm.Suppliers.FirstOrDefault(s => s.SupplierId.ToString() == key);
    }

    private void PickItem(ChangeEventArgs e)
    {
        string? key = Text(e);
        // Returns early when the choice equals the current item. This also covers the extra option
        // for an item absent from Matches, which a search of Matches alone would turn into null.
        if (Vm.SelectedItem?.ItemId.ToString() == key)
            return;

        // Picking the blank option, or an id no longer in Matches, sets SelectedItem to null.
        Vm.SelectedItem = Vm.Matches.FirstOrDefault(m => m.ItemId.ToString() == key);
    }

    /// <summary>
    /// Clears this view's seams so the view model stops holding a reference to a
    /// disposed component. It compares each delegate's target with <c>this</c>, so
    /// only a seam this view set is cleared, never one another view set later.
    /// </summary>
    public override void Dispose()
    {
        // Vm can be null when the component is disposed before a view model was ever set.
        if (Vm is not null)
        {
            // Comparing Target with this clears only a seam this instance installed, leaving one
            // set by a later view in place.
            if (Vm.PickInvoiceImage?.Target == this)
                Vm.PickInvoiceImage = null;
            if (Vm.CaptureInvoiceImage?.Target == this)
                Vm.CaptureInvoiceImage = null;
        }

        // The base disposal runs last, after the seams have been cleared while Vm is still
        // reachable.
        base.Dispose();
    }
}
