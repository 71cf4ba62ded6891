/*
 * Renders the supplier card page: a list of supplier names, and a form for adding a new supplier.
 * The list shows an empty-state block when it has no entries. Each form field copies its raw text
 * into the matching view-model property on every keystroke. The add button is bound straight to
 * SaveCommand, and the view shows ErrorMessageAr in a banner and SummaryAr below it when that is
 * set. The list is filled by running LoadCommand once, after the first render.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Screens;

public class SupplierCardView : VmView<SupplierCardViewModel>
{
    // === /supplier-card ===
    // The suppliers list in one section, the new-supplier form in the
    // other.
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "d-tab d-pad-8 d-supcard");
        __builder.OpenElement(2, "section");
        __builder.AddAttribute(3, "class", "d-supcard-list");
        __builder.AddMarkupContent(4, "<div class=\"bold mb-8\">المورّدون الحاليّون</div>\r\n        ");
        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "table-wrap d-list");
        // Each item is keyed by the supplier object, so the renderer matches items by identity
        // rather than by position when Suppliers changes.
        foreach (var supplier in Vm.Suppliers)
        {
            __builder.OpenElement(7, "div");
            __builder.AddAttribute(8, "class", "d-list-item");
            __builder.SetKey(supplier);
            __builder.AddContent(9, supplier.NameAr);
            __builder.CloseElement();
        }
        // The block sits inside the list container on every render and is shown only when
        // Suppliers has no entries.
        __builder.OpenComponent<CareStateBlock>(10);
        __builder.AddComponentParameter(11, "Visible", Vm.Suppliers.Count == 0);
        __builder.AddComponentParameter(12, "Title", "لا مورّدَ بهذا الاسم");
        __builder.AddComponentParameter(13, "Detail", "اكتب جزءًا من اسم المورّد، أو أضف مورّدًا جديدًا.");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(14, "\r\n    ");
        __builder.OpenElement(15, "section");
        __builder.AddAttribute(16, "class", "d-supcard-form");
        __builder.AddMarkupContent(17, "<h2 class=\"h-section d-mb-10\">مورّد جديد</h2>\r\n        ");
        __builder.AddMarkupContent(18, "<label class=\"d-field-label\" for=\"sc-name\">اسم المورّد</label>\r\n        ");
        __builder.OpenElement(19, "input");
        __builder.AddAttribute(20, "id", "sc-name");
        __builder.AddAttribute(21, "class", "compact");
        __builder.AddAttribute(22, "value", Vm.NameAr);
        // oninput writes on every keystroke, so NameAr holds the current text even if the field
        // never loses focus before the button is pressed.
        __builder.AddAttribute(23, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.NameAr = Text(e)));
        __builder.CloseElement();
        __builder.AddMarkupContent(24, "\r\n        ");
        __builder.AddMarkupContent(25, "<label class=\"d-field-label\" for=\"sc-phone\">الهاتف</label>\r\n        ");
        __builder.OpenElement(26, "input");
        __builder.AddAttribute(27, "id", "sc-phone");
        __builder.AddAttribute(28, "class", "compact ltr");
        __builder.AddAttribute(29, "value", Vm.Phone);
        __builder.AddAttribute(30, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.Phone = Text(e)));
        __builder.CloseElement();
        __builder.AddMarkupContent(31, "\r\n        ");
        __builder.AddMarkupContent(32, "<label class=\"d-field-label\" for=\"sc-contact\">الشخص المسؤول</label>\r\n        ");
        __builder.OpenElement(33, "input");
        __builder.AddAttribute(34, "id", "sc-contact");
        __builder.AddAttribute(35, "class", "compact");
        __builder.AddAttribute(36, "value", Vm.ContactPerson);
        __builder.AddAttribute(37, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.ContactPerson = Text(e)));
        __builder.CloseElement();
        __builder.AddMarkupContent(38, "\r\n        ");
        __builder.AddMarkupContent(39, "<label class=\"d-field-label\" for=\"sc-address\">العنوان</label>\r\n        ");
        __builder.OpenElement(40, "input");
        __builder.AddAttribute(41, "id", "sc-address");
        __builder.AddAttribute(42, "class", "compact");
        __builder.AddAttribute(43, "value", Vm.Address);
        __builder.AddAttribute(44, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.Address = Text(e)));
        __builder.CloseElement();
        __builder.AddMarkupContent(45, "\r\n        ");
        __builder.AddMarkupContent(46, "<label class=\"d-field-label\" for=\"sc-terms\">مهلة السداد (أيام)</label>\r\n        ");
        __builder.OpenElement(47, "input");
        __builder.AddAttribute(48, "id", "sc-terms");
        __builder.AddAttribute(49, "class", "compact ltr");
        __builder.AddAttribute(50, "inputmode", "numeric");
        // Payment terms stay text here. The numeric inputmode only changes the keyboard offered,
        // so any conversion or range check on the number belongs to the view-model.
        __builder.AddAttribute(51, "value", Vm.PaymentTermsText);
        __builder.AddAttribute(52, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.PaymentTermsText = Text(e)));
        __builder.CloseElement();
        __builder.AddMarkupContent(53, "\r\n        ");
        __builder.OpenComponent<Btn>(54);
        __builder.AddComponentParameter(55, "Text", "إضافة المورّد");
        // The button receives the command itself rather than an OnClick handler, because no step
        // has to run before saving on this page.
        __builder.AddComponentParameter(56, "Command", Vm.SaveCommand);
        __builder.AddComponentParameter(57, "Class", "d-end d-w200 mt-16");
        // tabindex 0 keeps the add button in keyboard tab order, so adding works by keyboard
        // as well as by click.
        __builder.AddComponentParameter(58, "tabindex", "0");
        __builder.CloseComponent();
        __builder.AddMarkupContent(59, "\r\n        ");
        // The banner is always rendered with ErrorMessageAr as it stands. The summary below it
        // appears only when SummaryAr is non-empty.
        __builder.OpenComponent<CareBanner>(60);
        __builder.AddComponentParameter(61, "Text", Vm.ErrorMessageAr);
        __builder.AddComponentParameter(62, "Class", "mt-8");
        __builder.CloseComponent();
        if (!string.IsNullOrEmpty(Vm.SummaryAr))
        {
            __builder.OpenElement(63, "div");
            __builder.AddAttribute(64, "class", "ok-text d-mt-4");
            __builder.AddContent(65, Vm.SummaryAr);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// A null event value becomes an empty string, and any other value becomes its ToString text.
    /// This is the same rule the account page uses for its inputs.
    /// </summary>
    private static string Text(ChangeEventArgs e) => e.Value?.ToString() ?? string.Empty;

    /// <summary>
    /// LoadCommand runs through Run only on the first render, so the first paint shows the list as
    /// the view-model holds it before loading.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
            await Run(Vm.LoadCommand);
    }
}
