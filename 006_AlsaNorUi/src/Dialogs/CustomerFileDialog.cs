/*
 * Renders a wide customer-file dialog by hand with a RenderTreeBuilder: a search bar, a clickable
 * list of matching customers, and then either a form for adding a customer or the selected
 * customer's card and purchase history, with a close button in the footer. All data, flags and
 * commands come from the view model Vm. The component only reads its properties and writes typed
 * text, checkbox state and the clicked hit back to it. RenderBody picks which sections appear from
 * Vm's flags on every render. Each call site uses a fixed sequence number, and the helpers take a
 * base number and add fixed offsets, so the literals that follow a helper call skip past the range
 * it uses.
 */
using System.Windows.Input;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Dialogs;

/// <summary>
/// ملفّ الزبون: محرّك البحث الفوريّ + بطاقة الزبون + سجلّ مشترياته. البحث لحظيّ
/// (كلُّ ضغطة). الإضافة سريعة في داخل البحث، والاختيار بنقرةٍ على السطر.
/// الصلاحية والحدود ورسائل التصريح تأتي جاهزة من الوحدة: التصميم لا يُقرّر
/// شيئًا.
/// </summary>
public class CustomerFileDialog : VmView<CustomerFileViewModel>
{
    /// <summary>
    /// Set by whoever opens the dialog. It is passed on to DialogFrame and is also what the
    /// footer's close button cancels.
    /// </summary>
    [Parameter] public DialogReference Dialog { get; set; } = null!;

    /// <summary>
    /// Body and footer are passed as RenderFragment delegates, so they run when DialogFrame renders
    /// them and read Vm's state at that moment.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DialogFrame>(0);
        builder.AddComponentParameter(1, "Dialog", Dialog);
        builder.AddComponentParameter(2, "Title", "ملف الزبون");
        builder.AddComponentParameter(3, "Size", "wide");
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)RenderBody);
        builder.AddComponentParameter(199, "Footer", (RenderFragment)RenderFooter);
        builder.CloseComponent();
    }

    /// <summary>
    /// Turns a missing event value into an empty string, so the text properties on Vm are never set
    /// to null from an input.
    /// </summary>
    private static string InputText(ChangeEventArgs e) => e.Value?.ToString() ?? string.Empty;

    private void RenderBody(RenderTreeBuilder b)
    {
        RenderSearchBar(b);

        b.AddMarkupContent(25, "\r\n        ");
        b.OpenElement(26, "div");
        b.AddAttribute(27, "class", "muted");
        b.AddContent(28, Vm.SearchHintAr);
        b.CloseElement();

        // Hits are listed only when both flags are true: a search that returned nothing, or a
        // state that is not showing the file, renders no list at all.
        if (Vm.IsShowingFile && Vm.HasResults)
        {
            RenderHits(b);
        }

        if (Vm.IsAddingCustomer)
        {
            RenderNewCustomerForm(b);
            // Returning here leaves out the customer card and history while the add form is open.
            // The hint, and any hits above it, have already been rendered.
            return;
        }

        RenderCustomerFile(b);
    }

    private void RenderSearchBar(RenderTreeBuilder b)
    {
        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "row");

        b.OpenElement(7, "input");
        b.AddAttribute(8, "class", "grow");
        b.AddAttribute(9, "autocomplete", "off");
        b.AddAttribute(10, "value", Vm.SearchText);
        // Vm.SearchText is written on every keystroke. Whatever that triggers, such as a live
        // search, is decided inside the view model.
        b.AddAttribute(11, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Vm.SearchText = InputText(e); }));
        b.CloseElement();

        b.AddMarkupContent(12, "\r\n            ");
        b.OpenComponent<Btn>(13);
        b.AddComponentParameter(14, "Text", "ابحث");
        b.AddComponentParameter(15, "Command", (ICommand)Vm.SearchCommand);
        b.CloseComponent();

        b.AddMarkupContent(16, "\r\n            ");
        b.OpenComponent<Btn>(17);
        b.AddComponentParameter(18, "Text", "افتح الملفّ");
        b.AddComponentParameter(19, "Command", (ICommand)Vm.OpenHitCommand);
        // The currently selected hit is handed to the command as its parameter. When nothing is
        // selected, null is passed and the command receives that.
        b.AddComponentParameter(20, "Parameter", (object)Vm.SelectedHit);
        b.CloseComponent();

        b.AddMarkupContent(21, "\r\n            ");
        b.OpenComponent<Btn>(22);
        b.AddComponentParameter(23, "Text", "زبون جديد");
        b.AddComponentParameter(24, "Command", (ICommand)Vm.StartAddingCustomerCommand);
        b.CloseComponent();

        b.CloseElement();
    }

    private void RenderHits(RenderTreeBuilder b)
    {
        b.OpenElement(29, "div");
        b.AddAttribute(30, "class", "sa-list sa-file-hits");
        b.AddAttribute(31, "role", "listbox");
        b.AddAttribute(32, "aria-label", "الزبائن");

        foreach (CustomerSearchHit hit in Vm.Results)
        {
            // The static object.Equals is used, so the comparison copes with a null SelectedHit
            // and respects the hit type's own equality.
            bool isSelected = Equals(hit, Vm.SelectedHit);

            b.OpenElement(33, "div");
            b.AddAttribute(34, "role", "option");
            b.AddAttribute(35, "aria-selected", isSelected);
            // When the row is not selected, concatenating null leaves a trailing space, for
            // example "sa-list-item sa-file-hit ", which is harmless in a class list.
            b.AddAttribute(36, "class", "sa-list-item sa-file-hit " + (isSelected ? "selected" : null));
            // The lambda captures this iteration's hit, because a C# foreach variable is fresh on
            // each pass, so clicking a row selects that row's customer and re-renders the
            // highlight.
            b.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Vm.SelectedHit = hit; }));
            // Keying rows by the hit lets the diff keep each row's DOM element when results
            // reorder. Blazor throws if two sibling rows carry equal keys, so Results must not
            // contain the same hit twice.
            b.SetKey(hit);

            b.OpenElement(38, "span");
            b.AddContent(39, hit.NameAr);
            b.CloseElement();

            b.AddMarkupContent(40, "\r\n                        ");
            b.OpenElement(41, "span");
            b.AddAttribute(42, "class", "ltr muted");
            b.AddContent(43, hit.SubtitleAr);
            b.CloseElement();

            b.AddMarkupContent(44, "\r\n                        ");
            b.OpenElement(45, "span");
            b.AddAttribute(46, "class", "ltr");
            b.AddContent(47, hit.BalanceAr);
            b.CloseElement();

            b.AddMarkupContent(48, "\r\n                        ");
            b.OpenElement(49, "span");
            b.AddAttribute(50, "class", "muted");
            b.AddContent(51, hit.CreditAr);
            b.CloseElement();

            b.CloseElement();
        }

        b.CloseElement();
    }

    private void RenderNewCustomerForm(RenderTreeBuilder b)
    {
        b.OpenElement(52, "div");
        b.AddAttribute(53, "class", "col");
        b.AddMarkupContent(54, "<h3 class=\"h-section\">زبون جديد</h3>\r\n                ");

        b.AddMarkupContent(55, "<label class=\"field-label\">الاسم</label>\r\n                ");
        b.OpenElement(56, "input");
        b.AddAttribute(57, "autocomplete", "off");
        // A value-less autofocus attribute is rendered as a boolean attribute, so the name field
        // takes focus when the form appears.
        b.AddAttribute(58, "autofocus");
        b.AddAttribute(59, "value", Vm.NewNameAr);
        b.AddAttribute(60, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Vm.NewNameAr = InputText(e); }));
        b.CloseElement();

        b.AddMarkupContent(61, "\r\n                ");
        b.AddMarkupContent(62, "<label class=\"field-label\">الهاتف</label>\r\n                ");
        b.OpenElement(63, "input");
        b.AddAttribute(64, "class", "ltr");
        b.AddAttribute(65, "autocomplete", "off");
        b.AddAttribute(66, "inputmode", "tel");
        b.AddAttribute(67, "value", Vm.NewPhone);
        b.AddAttribute(68, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Vm.NewPhone = InputText(e); }));
        b.CloseElement();

        b.AddMarkupContent(69, "\r\n                ");
        b.OpenElement(70, "label");
        b.AddAttribute(71, "class", "check mt-8");
        b.OpenElement(72, "input");
        b.AddAttribute(73, "type", "checkbox");
        b.AddAttribute(74, "checked", Vm.NewIsCreditAllowed);
        // For a checkbox, Blazor's change event carries a bool. The unboxing cast would throw if
        // any other value arrived.
        b.AddAttribute(75, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Vm.NewIsCreditAllowed = (bool)e.Value!; }));
        b.CloseElement();
        b.AddMarkupContent(76, "يشتري بالأجل");
        b.CloseElement();

        b.AddMarkupContent(77, "\r\n                ");
        b.AddMarkupContent(78, "<label class=\"field-label\">سقف الدَّين بالدنانير (اتركه فارغًا لحسابٍ بلا سقف)</label>\r\n                ");
        b.OpenElement(79, "input");
        b.AddAttribute(80, "class", "ltr");
        b.AddAttribute(81, "autocomplete", "off");
        b.AddAttribute(82, "inputmode", "numeric");
        // The limit stays raw text here. The label tells the user that an empty field means no
        // ceiling, and reading the number out of the text is left to the view model.
        b.AddAttribute(83, "value", Vm.NewCreditLimitText);
        b.AddAttribute(84, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Vm.NewCreditLimitText = InputText(e); }));
        b.CloseElement();

        b.AddMarkupContent(85, "\r\n                ");
        // The same StatusMessageAr banner also appears in the customer file view, so form errors
        // and file messages share one message slot.
        b.OpenComponent<CareBanner>(86);
        b.AddComponentParameter(87, "Text", Vm.StatusMessageAr);
        b.CloseComponent();

        b.AddMarkupContent(88, "\r\n                ");
        b.OpenElement(89, "div");
        b.AddAttribute(90, "class", "row mt-8");

        b.OpenComponent<Btn>(91);
        b.AddComponentParameter(92, "Kind", "primary");
        b.AddComponentParameter(93, "Text", "سجّل الزبون");
        b.AddComponentParameter(94, "Command", (ICommand)Vm.CreateCustomerCommand);
        b.CloseComponent();

        b.AddMarkupContent(95, "\r\n                    ");
        b.OpenComponent<Btn>(96);
        b.AddComponentParameter(97, "Text", "تراجع");
        b.AddComponentParameter(98, "Command", (ICommand)Vm.CancelAddingCustomerCommand);
        b.CloseComponent();

        b.CloseElement();
        b.CloseElement();
    }

    private void RenderCustomerFile(RenderTreeBuilder b)
    {
        b.OpenElement(99, "div");
        b.OpenElement(100, "h3");
        b.AddAttribute(101, "class", "h-dialog");
        b.AddContent(102, Vm.NameAr);
        b.CloseElement();
        b.AddMarkupContent(103, "\r\n                ");
        b.OpenElement(104, "div");
        b.AddAttribute(105, "class", "muted");
        b.AddContent(106, Vm.SubtitleAr);
        b.CloseElement();
        b.CloseElement();

        b.AddMarkupContent(107, "\r\n            ");
        b.OpenElement(108, "div");
        b.AddAttribute(109, "class", "grid-3");
        // RenderFigure consumes five sequence numbers from its base: 110 to 114, then 116 to 120,
        // then 122 to 126. That is why the next literals are 115, 121 and 127.
        RenderFigure(b, 110, "القيمة الحياتية", Vm.LifetimeValueAr);
        b.AddMarkupContent(115, "\r\n                ");
        RenderFigure(b, 116, "الفئة", Vm.CategoryAr);
        b.AddMarkupContent(121, "\r\n                ");
        RenderFigure(b, 122, "الحساب", Vm.DebtAr);
        b.CloseElement();

        b.AddMarkupContent(127, "\r\n            ");
        b.OpenElement(128, "div");
        b.AddAttribute(129, "class", "row wrap");
        b.AddMarkupContent(130, "<span class=\"sa-label\">سعر الزبون:</span>\r\n                ");
        b.OpenElement(131, "span");
        b.AddAttribute(132, "class", "sa-figure");
        b.AddAttribute(133, "style", "margin-inline-end:16px");
        b.AddContent(134, Vm.PricingAr);
        b.CloseElement();
        b.AddMarkupContent(135, "\r\n                ");
        // Each pricing button consumes six numbers, 136 to 141 and 143 to 148, so the next
        // literals are 142 and 149.
        RenderPricingButton(b, 136, "اجعله زبون جملة", true);
        b.AddMarkupContent(142, "\r\n                ");
        RenderPricingButton(b, 143, "أرجعه زبون مفرد", false);
        b.CloseElement();

        b.AddMarkupContent(149, "\r\n            ");
        b.OpenElement(150, "div");
        b.AddAttribute(151, "class", "row wrap");
        b.AddMarkupContent(152, "<span class=\"sa-label\">حساسيّة:</span>\r\n                ");
        b.OpenElement(153, "input");
        b.AddAttribute(154, "class", "sa-allergy");
        b.AddAttribute(155, "autocomplete", "off");
        b.AddAttribute(156, "value", Vm.AllergiesDraftAr);
        // Blazor omits a boolean attribute when its value is false, so the allergy field is
        // editable unless Vm marks it read-only. Typing still writes into the draft, which is only
        // kept when the save command runs.
        b.AddAttribute(157, "readonly", Vm.AllergiesAreReadOnly);
        b.AddAttribute(158, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Vm.AllergiesDraftAr = InputText(e); }));
        b.CloseElement();
        b.AddMarkupContent(159, "\r\n                ");
        b.OpenComponent<Btn>(160);
        b.AddComponentParameter(161, "Class", "compact");
        b.AddComponentParameter(162, "Text", "احفظ الحساسيّة");
        b.AddComponentParameter(163, "Command", (ICommand)Vm.SaveAllergiesCommand);
        b.CloseComponent();
        b.CloseElement();

        b.AddMarkupContent(164, "\r\n            ");
        b.OpenComponent<CareBanner>(165);
        b.AddComponentParameter(166, "Text", Vm.CreditAr);
        b.CloseComponent();

        // The purchase-span line is left out entirely when the text is null or empty, rather than
        // rendering an empty div.
        if (!string.IsNullOrEmpty(Vm.PurchaseSpanAr))
        {
            b.OpenElement(167, "div");
            b.AddAttribute(168, "class", "muted");
            b.AddContent(169, Vm.PurchaseSpanAr);
            b.CloseElement();
        }

        b.OpenComponent<CareBanner>(170);
        b.AddComponentParameter(171, "Text", Vm.StatusMessageAr);
        b.CloseComponent();

        b.AddMarkupContent(172, "\r\n            ");
        RenderPurchaseHistory(b);
    }

    /// <summary>
    /// The label is spliced into raw markup as HTML, while the value goes through AddContent as
    /// encoded text. A null value simply renders nothing.
    /// </summary>
    private static void RenderFigure(RenderTreeBuilder b, int seq, string label, string? value)
    {
        b.OpenElement(seq, "div");
        b.AddMarkupContent(seq + 1, "<div class=\"field-label sa-label\">" + label + "</div>\r\n                    ");
        b.OpenElement(seq + 2, "div");
        b.AddAttribute(seq + 3, "class", "sa-figure");
        b.AddContent(seq + 4, value);
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderPricingButton(RenderTreeBuilder b, int seq, string text, bool wholesale)
    {
        b.OpenComponent<Btn>(seq);
        b.AddComponentParameter(seq + 1, "Class", "compact");
        b.AddComponentParameter(seq + 2, "Text", text);
        b.AddComponentParameter(seq + 3, "Command", (ICommand)Vm.SetWholesaleCommand);
        // Both buttons share SetWholesaleCommand: true asks for wholesale pricing and false for
        // retail. Both are disabled together when Vm.CanChangePricing is false.
        b.AddComponentParameter(seq + 4, "Parameter", (object)wholesale);
        b.AddComponentParameter(seq + 5, "Disabled", !Vm.CanChangePricing);
        b.CloseComponent();
    }

    private void RenderPurchaseHistory(RenderTreeBuilder b)
    {
        b.OpenElement(173, "div");
        b.AddAttribute(174, "class", "table-wrap sa-file-history");

        b.OpenElement(175, "table");
        b.AddAttribute(176, "class", "care-table");
        // The whole header row is emitted as one static markup frame, since none of its cells
        // depend on state.
        b.AddMarkupContent(177, "<thead><tr><th style=\"width:130px\">التاريخ</th>\r\n                            <th>الفاتورة</th>\r\n                            <th class=\"num\" style=\"width:150px\">المبلغ</th>\r\n                            <th style=\"width:160px\">أجل</th></tr></thead>\r\n                    ");
        b.OpenElement(178, "tbody");

        foreach (CustomerPurchaseItem purchase in Vm.Purchases)
        {
            b.OpenElement(179, "tr");
            // Keying rows by the purchase item keeps each row's element matched to its item when
            // the list changes between renders.
            b.SetKey(purchase);

            b.OpenElement(180, "td");
            b.AddAttribute(181, "class", "ltr");
            b.AddContent(182, purchase.DateAr);
            b.CloseElement();

            b.AddMarkupContent(183, "\r\n                                ");
            b.OpenElement(184, "td");
            b.AddAttribute(185, "class", "ltr");
            b.AddContent(186, purchase.InvoiceAr);
            b.CloseElement();

            b.AddMarkupContent(187, "\r\n                                ");
            b.OpenElement(188, "td");
            b.AddAttribute(189, "class", "num");
            b.AddContent(190, purchase.TotalAr);
            b.CloseElement();

            b.AddMarkupContent(191, "\r\n                                ");
            b.OpenElement(192, "td");
            b.AddContent(193, purchase.CreditAr);
            b.CloseElement();

            b.CloseElement();
        }

        b.CloseElement();
        b.CloseElement();

        b.AddMarkupContent(194, "\r\n                ");
        b.OpenComponent<CareStateBlock>(195);
        // The empty-state block is always added, but it is made visible only when there are no
        // purchases. The table itself still renders, with an empty body.
        b.AddComponentParameter(196, "Visible", Vm.Purchases.Count == 0);
        b.AddComponentParameter(197, "Title", "لا حركةَ على هذا الزبون");
        b.AddComponentParameter(198, "Detail", "كلُّ بيعةٍ بالأجل وكلُّ تسديدٍ تُقيَّد هنا بتاريخها ومبلغها.");
        b.CloseComponent();

        b.CloseElement();
    }

    /// <summary>
    /// The footer builds its own fragment, so its 200-range numbers are separate from the body's
    /// sequence.
    /// </summary>
    private void RenderFooter(RenderTreeBuilder b)
    {
        b.OpenComponent<Btn>(200);
        b.AddComponentParameter(201, "Text", "إغلاق");
        // Closing goes through the dialog reference's Cancel and triggers no view-model command.
        b.AddComponentParameter(202, "OnClick", EventCallback.Factory.Create(this, () => { Dialog.Cancel(); }));
        b.CloseComponent();
    }
}
