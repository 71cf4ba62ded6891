/*
 * Renders the screen that links this pharmacy device to the cloud. In a web session it shows only
 * a heading and a note that linking is done from the pharmacy's own device, and it loads nothing.
 * On the desktop it shows a title and hint from the view model, then up to three optional parts
 * chosen by view-model flags: the entry form with a collapsible server-address field, a warning
 * that the device is already enrolled, and a message box. The action buttons follow these parts.
 * Inputs write into view-model properties on every keystroke, and every action runs through a
 * view-model command.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Screens;

/// <summary>
/// واجهة ربط الصيدلية بالسحابة. على الويب يتمّ الربط من جهاز الصيدلية نفسه
/// فتُعرض رسالة توضيح بدل النموذج.
/// </summary>
public class EnrolmentView : VmView<EnrolmentViewModel>
{
    /// <summary>
    /// Each branch and optional block has its own sequence numbers, so the diff can tell them apart
    /// when the flags change between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "screen enrol");

        // The web branch is static markup only; it reads no view-model property and wires no
        // command.
        if (Session.IsWeb)
        {
            builder.AddMarkupContent(2, "<h1 class=\"h-screen\">ربط الصيدلية بالسحابة</h1>\r\n        ");
            builder.AddMarkupContent(3, "<p class=\"muted\">ربط الجهاز بالسحابة يتمّ من جهاز الصيدلية نفسه.</p>");
        }
        else
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "col enrol-col");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "enrol-title");
            builder.AddContent(8, Vm.TitleAr);
            builder.CloseElement();
            builder.AddMarkupContent(9, "\r\n            ");
            builder.OpenElement(10, "p");
            builder.AddAttribute(11, "class", "muted f-note mb-16");
            builder.AddContent(12, Vm.HintAr);
            builder.CloseElement();

            // The fields render only while ShowForm holds. Hiding the form does not clear the
            // values already written to the view model.
            if (Vm.ShowForm)
            {
                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "col");

                // معرّف الصيدلية
                builder.OpenElement(15, "label");
                builder.AddAttribute(16, "class", "f-label");
                builder.AddAttribute(17, "for", "en-tenant");
                builder.AddContent(18, "معرّف الصيدلية");
                builder.CloseElement();
                builder.AddMarkupContent(19, "\r\n                    ");
                builder.OpenElement(20, "input");
                builder.AddAttribute(21, "id", "en-tenant");
                builder.AddAttribute(22, "class", "ltr");
                builder.AddAttribute(23, "autocomplete", "off");
                builder.AddAttribute(24, "value", Vm.TenantUsername);
                // Each input is bound both ways: its value is rendered from the view model, and
                // every keystroke writes back through Text, which turns a null value into an empty
                // string.
                builder.AddAttribute(25, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    (ChangeEventArgs e) => { Vm.TenantUsername = Text(e); }));
                builder.CloseElement();
                builder.AddMarkupContent(26, "\r\n                    ");
                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "small muted ltr enrol-hint");
                builder.AddContent(29, "مثال: demo-pharmacy");
                builder.CloseElement();
                builder.AddMarkupContent(30, "\r\n\r\n                    ");

                // كلمة مرور المالك
                builder.OpenElement(31, "label");
                builder.AddAttribute(32, "class", "f-label");
                builder.AddAttribute(33, "for", "en-password");
                builder.AddContent(34, "كلمة مرور المالك");
                builder.CloseElement();
                builder.AddMarkupContent(35, "\r\n                    ");
                builder.OpenElement(36, "input");
                builder.AddAttribute(37, "id", "en-password");
                builder.AddAttribute(38, "type", "password");
                builder.AddAttribute(39, "class", "ltr mb-8");
                builder.AddAttribute(40, "autocomplete", "off");
                // The field shows Vm.Password on every render, so an empty value set by the view
                // model also empties the field.
                builder.AddAttribute(41, "value", Vm.Password);
                builder.AddAttribute(42, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    (ChangeEventArgs e) => { Vm.Password = Text(e); }));
                builder.CloseElement();
                builder.AddMarkupContent(43, "\r\n\r\n                    ");

                // اسم الجهاز
                builder.OpenElement(44, "label");
                builder.AddAttribute(45, "class", "f-label");
                builder.AddAttribute(46, "for", "en-device");
                builder.AddContent(47, "اسم هذا الجهاز");
                builder.CloseElement();
                builder.AddMarkupContent(48, "\r\n                    ");
                builder.OpenElement(49, "input");
                builder.AddAttribute(50, "id", "en-device");
                builder.AddAttribute(51, "class", "mb-8");
                builder.AddAttribute(52, "value", Vm.DeviceName);
                builder.AddAttribute(53, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    (ChangeEventArgs e) => { Vm.DeviceName = Text(e); }));
                builder.CloseElement();
                builder.AddMarkupContent(54, "\r\n\r\n                    ");

                // الإعدادات المتقدّمة
                builder.OpenElement(55, "details");
                builder.AddAttribute(56, "class", "enrol-advanced mb-16");
                // A true value renders a bare open attribute and false omits it, so whether the
                // panel is open follows Vm.ShowAdvanced rather than the browser's own state.
                builder.AddAttribute(57, "open", Vm.ShowAdvanced);
                builder.OpenElement(58, "summary");
                builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAdvanced));
                // Stops the browser's native toggle on summary clicks. Without this, the native
                // toggle and ToggleAdvanced would both act, and the panel could fall out of step
                // with Vm.ShowAdvanced.
                builder.AddEventPreventDefaultAttribute(60, "onclick", true);
                builder.AddMarkupContent(61, "إعدادات متقدّمة");
                builder.CloseElement();
                builder.AddMarkupContent(62, "\r\n                        ");
                builder.OpenElement(63, "div");
                builder.AddAttribute(64, "class", "col mt-8");
                builder.AddMarkupContent(65, "<label class=\"f-label\" for=\"en-server\">عنوان الخادم</label>\r\n                            ");
                builder.OpenElement(66, "input");
                builder.AddAttribute(67, "id", "en-server");
                builder.AddAttribute(68, "class", "ltr");
                builder.AddAttribute(69, "value", Vm.ServerAddress);
                builder.AddAttribute(70, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    (ChangeEventArgs e) => { Vm.ServerAddress = Text(e); }));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            // Shown when the view model reports an existing enrolment. The note asks the user to
            // re-enter the owner password and choose between resuming or registering separately,
            // which matches the two buttons added below.
            if (Vm.ShowAlreadyEnrolled)
            {
                builder.OpenElement(71, "div");
                builder.AddAttribute(72, "class", "f-warnbox mb-16");
                builder.OpenElement(73, "div");
                builder.AddAttribute(74, "class", "bold");
                builder.AddContent(75, Vm.ExistingDeviceAr);
                builder.CloseElement();
                builder.AddMarkupContent(76, "\r\n                    ");
                builder.OpenElement(77, "div");
                builder.AddAttribute(78, "class", "muted mt-8");
                builder.AddContent(79, "أعد كتابة كلمة مرور المالك، ثم اختر: استئناف التسجيل القائم، أو تسجيل هذا الجهاز كجهاز منفصل.");
                builder.CloseElement();
                builder.CloseElement();
            }

            // Added as text content, so any markup in MessageAr is escaped rather than
            // interpreted.
            if (Vm.ShowMessage)
            {
                builder.OpenElement(80, "div");
                builder.AddAttribute(81, "class", "sunken mb-16 f-pre");
                builder.AddContent(82, Vm.MessageAr);
                builder.CloseElement();
            }

            // الأزرار
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "row wrap");
            // ShowLink and ShowAlreadyEnrolled are checked separately, and each adds its own
            // buttons; both use PrimaryActionAr for the primary label.
            if (Vm.ShowLink)
            {
                builder.OpenComponent<Btn>(85);
                builder.AddComponentParameter(86, "Kind", "primary");
                builder.AddComponentParameter(87, "Class", "large f-btn-160");
                builder.AddComponentParameter(88, "Text", Vm.PrimaryActionAr);
                builder.AddComponentParameter(89, "Command", Vm.LinkCommand);
                builder.CloseComponent();
            }
            if (Vm.ShowAlreadyEnrolled)
            {
                builder.OpenComponent<Btn>(90);
                builder.AddComponentParameter(91, "Kind", "primary");
                builder.AddComponentParameter(92, "Class", "large f-btn-160");
                builder.AddComponentParameter(93, "Text", Vm.PrimaryActionAr);
                builder.AddComponentParameter(94, "Command", Vm.ResumeCommand);
                builder.CloseComponent();
                builder.AddMarkupContent(95, "\r\n                    ");
                builder.OpenComponent<Btn>(96);
                builder.AddComponentParameter(97, "Class", "large f-btn-160");
                builder.AddComponentParameter(98, "Text", Vm.SecondaryActionAr);
                builder.AddComponentParameter(99, "Command", Vm.RegisterSeparateCommand);
                builder.CloseComponent();
            }
            // The back button is rendered in every desktop state, whatever the flags are.
            builder.OpenComponent<Btn>(100);
            builder.AddComponentParameter(101, "Class", "large f-btn-120");
            builder.AddComponentParameter(102, "Text", "رجوع");
            builder.AddComponentParameter(103, "Command", Vm.BackCommand);
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The load runs once, after the first desktop render; the web branch never loads because
        // it displays nothing from the view model.
        if (!Session.IsWeb && firstRender)
            await Run(Vm.LoadCommand);
    }

    /// <summary>
    /// Reads an input event's value as text; a missing value becomes an empty string.
    /// </summary>
    private static string Text(ChangeEventArgs e) => e.Value?.ToString() ?? string.Empty;

    /// <summary>
    /// Flips the flag that the details element's open attribute is rendered from; the next render
    /// then opens or closes the panel.
    /// </summary>
    private void ToggleAdvanced() => Vm.ShowAdvanced = !Vm.ShowAdvanced;
}
