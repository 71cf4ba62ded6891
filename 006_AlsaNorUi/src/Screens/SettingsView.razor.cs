/*
 * Renders the settings screen as one render tree bound to a SettingsViewModel, which is reached
 * through Vm. Text inputs copy each keystroke into view-model properties through oninput, and
 * checkboxes and selects update on onchange. Most sections end with a Btn bound to one of the view
 * model's ICommand properties and a WarnLine that shows that section's message property. The
 * printer and backup controls are built only when Session.IsWeb is false; a web session gets a
 * short note in their place. Saving the theme also looks up the ShellNavigator in the session and
 * asks it to refresh its theme.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using AlsaNor.Desktop.Composition;
using AlsaNor.Ui.Infrastructure;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Screens.People;

namespace AlsaNor.Ui.Screens;

/// <summary>
/// Has no fields of its own, so every value on screen is read again from Vm on each render. Edits
/// made in the inputs live only in the view model until a save command acts on them.
/// </summary>
public class SettingsView : VmView<SettingsViewModel>
{

    /// <summary>قيمة الحقل كما يكتبها المسؤول.</summary>
    private static string Text(ChangeEventArgs e) => e.Value?.ToString() ?? string.Empty;

    /// <summary>اختيار العرض يضبط القيمة الرقمية لا نصّها.</summary>
    private void OnPaperWidthChanged(ChangeEventArgs e)
    {
        // NumberStyles.Integer with the invariant culture matches how the option values are
        // written below, so a selected option such as "80" parses back to the int 80 whatever the
        // current culture is. If parsing fails, for example on an empty value, nothing is assigned
        // and PaperWidthMm keeps its previous value.
        if (int.TryParse(Text(e), global::System.Globalization.NumberStyles.Integer,
                global::System.Globalization.CultureInfo.InvariantCulture, out var value))
        {
            // Assigned only after a successful parse, so the view model never receives a partial
            // or defaulted width from this handler.
            Vm.PaperWidthMm = value;
        }
    }

    /// <summary>يحدّث مظهر الإطار بعد حفظ المظهر.</summary>
    private async Task RefreshShellThemeAsync()
    {
        // Find can return null, for example when no ShellNavigator has been registered in this
        // session. The null check turns that case into a no-op instead of an exception.
        var shell = Session.Find<ShellNavigator>();
        // Awaiting keeps the click callback's task running until the shell has refreshed, so the
        // re-render of this component triggered by the EventCallback comes after the new theme is
        // applied.
        if (shell is not null) await shell.RefreshThemeAsync();
    }

    /// <summary>
    /// The integer first argument of each builder call is a sequence number that the Blazor
    /// renderer uses to pair frames between one render and the next. The numbers must stay fixed
    /// and rise in source order. Frames inside a loop reuse the same numbers on every pass. Each
    /// OpenElement or OpenComponent must be matched by its own CloseElement or CloseComponent, or
    /// every frame after it ends up nested under the wrong parent.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The outer screen container; it is closed by the last CloseElement at the end of the
        // method.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "screen settings");

        // The narrow column that holds every section; it is closed by the second-to-last
        // CloseElement.
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "col f-narrow");
        __builder.AddMarkupContent(4, "<h2 class=\"h-section\">الجولة التعريفيّة</h2>\r\n        ");
        __builder.AddMarkupContent(5, "<p class=\"muted f-note\">جولةٌ قصيرة تُريك أين كلُّ شيء في البرنامج: البيع، والخزينة، والمخزون، والديون، والتقارير.</p>\r\n        ");
        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "row");
        // The tour button passes no Kind, so it uses Btn's default look, unlike the primary save
        // buttons. This section has no WarnLine.
        __builder.OpenComponent<Btn>(8);
        __builder.AddComponentParameter(9, "Text", "ابدأ الجولة");
        // TypeCheck only enforces at compile time that StartTourCommand is an ICommand. The value
        // is passed through unchanged.
        __builder.AddComponentParameter(10, "Command", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Windows.Input.ICommand>(Vm.StartTourCommand));
        __builder.AddComponentParameter(11, "Class", "f-btn-200");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(12, "\r\n\r\n        ");
        __builder.AddMarkupContent(13, "<h2 class=\"h-section mt-16\">هوية الصيدلية</h2>\r\n        ");
        __builder.AddMarkupContent(14, "<label class=\"f-label\" for=\"set-name\">اسم الصيدلية</label>\r\n        ");
        __builder.OpenElement(15, "input");
        __builder.AddAttribute(16, "id", "set-name");
        __builder.AddAttribute(17, "class", "compact");
        // FormatValue turns the view-model string into the attribute value. Because the value is
        // re-read on every render, a change made by the view model, for example after a reload,
        // shows up in the field.
        __builder.AddAttribute(18, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(Vm.PharmacyNameAr));
        // oninput fires on every keystroke, so PharmacyNameAr follows the field character by
        // character rather than on blur. Text turns a null event value into an empty string, so a
        // cleared field stores "".
        __builder.AddAttribute(19, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, delegate(Microsoft.AspNetCore.Components.ChangeEventArgs e) {     Vm.PharmacyNameAr = Text(e); return; })
);
        __builder.CloseElement();
        __builder.AddMarkupContent(20, "\r\n        ");
        __builder.AddMarkupContent(21, "<label class=\"f-label\" for=\"set-phone\">الهاتف</label>\r\n        ");
        __builder.OpenElement(22, "input");
        __builder.AddAttribute(23, "id", "set-phone");
        __builder.AddAttribute(24, "class", "compact ltr");
        // The ltr class is used on the phone field and on the other fields below that take digits,
        // paths or printer names.
        __builder.AddAttribute(25, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(Vm.Phone));
        __builder.AddAttribute(26, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, delegate(Microsoft.AspNetCore.Components.ChangeEventArgs e) {     Vm.Phone = Text(e); return; })
);
        __builder.CloseElement();
        __builder.AddMarkupContent(27, "\r\n        ");
        __builder.AddMarkupContent(28, "<label class=\"f-label\" for=\"set-address\">العنوان</label>\r\n        ");
        __builder.OpenElement(29, "input");
        __builder.AddAttribute(30, "id", "set-address");
        __builder.AddAttribute(31, "class", "compact");
        __builder.AddAttribute(32, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(Vm.Address));
        __builder.AddAttribute(33, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, delegate(Microsoft.AspNetCore.Components.ChangeEventArgs e) {     Vm.Address = Text(e); return; })
);
        __builder.CloseElement();
        __builder.AddMarkupContent(34, "\r\n        ");
        // The label says an empty thanks text prints no line. This screen only stores the empty
        // string; the printing side decides what to do with it.
        __builder.AddMarkupContent(35, "<label class=\"f-label\" for=\"set-thanks\">نصّ الشكر (اتركه فارغًا لعدم طباعة أي سطر)</label>\r\n        ");
        __builder.OpenElement(36, "input");
        __builder.AddAttribute(37, "id", "set-thanks");
        __builder.AddAttribute(38, "class", "compact");
        // Bound the same way as the other identity fields: the attribute is read from FooterThanks
        // on each render and written back on each keystroke.
        __builder.AddAttribute(39, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(Vm.FooterThanks));
        __builder.AddAttribute(40, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, delegate(Microsoft.AspNetCore.Components.ChangeEventArgs e) {     Vm.FooterThanks = Text(e); return; })
);
        __builder.CloseElement();
        __builder.AddMarkupContent(41, "\r\n        ");
        __builder.OpenElement(42, "div");
        __builder.AddAttribute(43, "class", "row end");
        __builder.OpenComponent<Btn>(44);
        __builder.AddComponentParameter(45, "Kind", "primary");
        __builder.AddComponentParameter(46, "Text", "حفظ هوية الصيدلية");
        // All four identity fields share this one save command. Typing alone changes only the view
        // model.
        __builder.AddComponentParameter(47, "Command", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Windows.Input.ICommand>(Vm.SaveIdentityCommand));
        __builder.AddComponentParameter(48, "Class", "f-btn-200");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(49, "\r\n        ");
        __builder.OpenComponent<WarnLine>(50);
        // The identity message is re-read on every render, so a message set by SaveIdentityCommand
        // appears on the next render of this screen.
        __builder.AddComponentParameter(51, "Text", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(Vm.IdentityMessageAr));
        __builder.CloseComponent();
        __builder.AddMarkupContent(52, "\r\n\r\n        <hr class=\"f-rule\">\r\n        ");
        __builder.AddMarkupContent(53, "<h2 class=\"h-section\">المظهر</h2>\r\n        ");
        __builder.OpenElement(54, "label");
        __builder.AddAttribute(55, "class", "check");
        __builder.OpenElement(56, "input");
        __builder.AddAttribute(57, "type", "checkbox");
        // The checked attribute comes from UseDarkTheme. Ticking the box changes only the view
        // model until the theme save button is pressed.
        __builder.AddAttribute(58, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(Vm.UseDarkTheme));
        // For a checkbox, onchange delivers the checked state as a boolean in e.Value, which is
        // why it is cast instead of passed through Text.
        __builder.AddAttribute(59, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, delegate(Microsoft.AspNetCore.Components.ChangeEventArgs e) {     Vm.UseDarkTheme = (System.Boolean)e.Value; return; })
);
        __builder.CloseElement();
        __builder.AddMarkupContent(60, "المظهر الليليّ\r\n        ");
        __builder.CloseElement();
        __builder.AddMarkupContent(61, "\r\n        ");
        __builder.OpenElement(62, "p");
        __builder.AddAttribute(63, "class", "muted f-note f-indent");
        __builder.AddContent(64, "يتغيّر المظهر فور الحفظ.");
        __builder.CloseElement();
        __builder.AddMarkupContent(65, "\r\n        ");
        __builder.OpenElement(66, "div");
        __builder.AddAttribute(67, "class", "row end");
        __builder.OpenComponent<Btn>(68);
        __builder.AddComponentParameter(69, "Kind", "primary");
        __builder.AddComponentParameter(70, "Text", "حفظ المظهر");
        __builder.AddComponentParameter(71, "Command", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Windows.Input.ICommand>(Vm.SaveThemeCommand));
        // Btn gets both the save command and a callback that refreshes the shell theme. The
        // callback is created with this as its receiver, so this component re-renders after the
        // refresh finishes. How Btn orders the command and the callback is decided inside Btn.
        __builder.AddComponentParameter(72, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, RefreshShellThemeAsync)));
        __builder.AddComponentParameter(73, "Class", "f-btn-200");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(74, "\r\n        ");
        __builder.OpenComponent<WarnLine>(75);
        __builder.AddComponentParameter(76, "Text", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(Vm.ThemeMessageAr));
        __builder.CloseComponent();
        __builder.AddMarkupContent(77, "\r\n\r\n        <hr class=\"f-rule\">\r\n        ");
        __builder.AddMarkupContent(78, "<h2 class=\"h-section\">الطابعة ودرج النقد</h2>");

        // Both branches start their own range of sequence numbers, so the renderer treats the web
        // note and the desktop printer block as different frames when Session.IsWeb changes
        // between renders.
        if (Session.IsWeb)
        {
        // In a web session the printer, paper width, cash drawer and scanner controls are not
        // built at all, so none of their view-model properties or commands are bound here.
        __builder.AddMarkupContent(79, "<p class=\"muted f-note\">الطابعة وعرض الورق ودرج النقد والماسح تُضبط على جهاز الصيدلية نفسه.</p>");
        }
        else
        {
        __builder.OpenElement(80, "div");
        __builder.AddAttribute(81, "class", "row");
        __builder.AddMarkupContent(82, "<label class=\"nowrap\" for=\"set-printer\">طابعة Windows</label>\r\n                ");
        __builder.OpenElement(83, "input");
        __builder.AddAttribute(84, "id", "set-printer");
        __builder.AddAttribute(85, "class", "compact ltr f-w260");
        // Bound the same way as the identity fields. The note under it says that an empty value
        // falls back to the installer's setting and that a change applies on the next start, so
        // saving does not switch printers in the running session.
        __builder.AddAttribute(86, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(Vm.PrinterNameAr));
        __builder.AddAttribute(87, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, delegate(Microsoft.AspNetCore.Components.ChangeEventArgs e) {         Vm.PrinterNameAr = Text(e); return; })
);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(88, "\r\n            ");
        __builder.AddMarkupContent(89, "<p class=\"muted f-note\">اتركه فارغًا لاستعمال ما ضبطه المُثبّت. يسري عند التشغيل التالي.</p>\r\n            ");
        __builder.OpenElement(90, "div");
        __builder.AddAttribute(91, "class", "row");
        __builder.AddMarkupContent(92, "<label class=\"nowrap\" for=\"set-paper\">عرض الورق (مم)</label>\r\n                ");
        __builder.OpenElement(93, "select");
        __builder.AddAttribute(94, "id", "set-paper");
        __builder.AddAttribute(95, "class", "compact ltr f-w120");
        // The selected value is written with the invariant culture so it is the same text as one
        // of the option values at sequence 99. That lets the browser show the current width as
        // selected.
        __builder.AddAttribute(96, "value", Vm.PaperWidthMm.ToString(global::System.Globalization.CultureInfo.InvariantCulture));
        // Bound to a method rather than to Text, because the view model holds the width as an int
        // and the string from the select must be parsed first.
        __builder.AddAttribute(97, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, OnPaperWidthChanged));
        // The options come from the static SettingsViewModel.PaperWidths list. Each pass reuses
        // sequence numbers 98 to 100, as loops require.
        foreach (var width in SettingsViewModel.PaperWidths)
        {
            __builder.OpenElement(98, "option");
            // Written with the invariant culture so OnPaperWidthChanged can parse it back with the
            // same culture.
            __builder.AddAttribute(99, "value", width.ToString(global::System.Globalization.CultureInfo.InvariantCulture));
            __builder.AddContent(100, width);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(101, "\r\n            ");
        __builder.OpenElement(102, "p");
        __builder.AddAttribute(103, "class", "muted f-note");
        // PrinterWidthNoteAr is read on every render, so after a paper width change the note below
        // the select reflects the new width on the next render.
        __builder.AddContent(104, Vm.PrinterWidthNoteAr);
        __builder.CloseElement();
        __builder.AddMarkupContent(105, "\r\n            ");
        __builder.OpenElement(106, "div");
        __builder.AddAttribute(107, "class", "row");
        __builder.AddMarkupContent(108, "<label class=\"nowrap\" for=\"set-suffix\">مفتاح إنهاء المسح</label>\r\n                ");
        __builder.OpenElement(109, "select");
        __builder.AddAttribute(110, "id", "set-suffix");
        __builder.AddAttribute(111, "class", "compact f-w180");
        // The select's value is the raw ScannerSuffix string. It shows as selected only when it
        // equals one of the suffix Code values written into the options.
        __builder.AddAttribute(112, "value", Vm.ScannerSuffix);
        // The chosen option's Code arrives as e.Value and is stored through Text, so ScannerSuffix
        // holds a code, not the Arabic label that is displayed.
        __builder.AddAttribute(113, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, delegate(Microsoft.AspNetCore.Components.ChangeEventArgs e) {         Vm.ScannerSuffix = Text(e); return; })
);
        // Each entry of the static ScannerSuffixes list provides a Code, used as the option value,
        // and a LabelAr, used as the visible text.
        foreach (var suffix in SettingsViewModel.ScannerSuffixes)
        {
            __builder.OpenElement(114, "option");
            __builder.AddAttribute(115, "value", suffix.Code);
            __builder.AddContent(116, suffix.LabelAr);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(117, "\r\n            ");
        __builder.AddMarkupContent(118, "<p class=\"muted f-note\">ما يرسله الماسحُ بعد الرمز. إن كتب الماسحُ الأرقامَ ولم يبحث، فغالبًا هذا هو السبب — اسأل عن إعداد الماسح نفسِه أو جرّب Tab.</p>\r\n            ");
        __builder.OpenElement(119, "label");
        __builder.AddAttribute(120, "class", "check");
        __builder.OpenElement(121, "input");
        __builder.AddAttribute(122, "type", "checkbox");
        __builder.AddAttribute(123, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(Vm.OpenDrawerOnPrint));
        // Uses the same boolean cast as the theme checkbox. The note under it says the drawer does
        // not open on a sale with no cash whatever this option is set to, a rule this screen only
        // displays.
        __builder.AddAttribute(124, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, delegate(Microsoft.AspNetCore.Components.ChangeEventArgs e) {         Vm.OpenDrawerOnPrint = (System.Boolean)e.Value; return; })
);
        __builder.CloseElement();
        __builder.AddMarkupContent(125, "افتح درج النقد عند طباعة وصل نقدي\r\n            ");
        __builder.CloseElement();
        __builder.AddMarkupContent(126, "\r\n            ");
        __builder.AddMarkupContent(127, "<p class=\"muted f-note f-indent\">لا يُفتح الدرج على بيعة بلا نقد مهما كان هذا الخيار.</p>\r\n            ");
        __builder.OpenElement(128, "div");
        __builder.AddAttribute(129, "class", "row");
        __builder.OpenComponent<Btn>(130);
        __builder.AddComponentParameter(131, "Kind", "primary");
        __builder.AddComponentParameter(132, "Text", "حفظ إعدادات الطابعة");
        // Saves the printer name, paper width, scanner suffix and drawer option together.
        __builder.AddComponentParameter(133, "Command", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Windows.Input.ICommand>(Vm.SavePrinterCommand));
        __builder.AddComponentParameter(134, "Class", "f-btn-200");
        __builder.CloseComponent();
        __builder.AddMarkupContent(135, "\r\n                ");
        __builder.OpenComponent<Btn>(136);
        __builder.AddComponentParameter(137, "Text", "اختبار طباعة");
        // The test print has its own command, separate from saving, and its result appears in the
        // same PrinterMessageAr line as the save result.
        __builder.AddComponentParameter(138, "Command", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Windows.Input.ICommand>(Vm.TestPrintCommand));
        __builder.AddComponentParameter(139, "Class", "f-btn-160");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(140, "\r\n            ");
        __builder.OpenComponent<WarnLine>(141);
        __builder.AddComponentParameter(142, "Text", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(Vm.PrinterMessageAr));
        __builder.CloseComponent();
        }
        __builder.AddMarkupContent(143, "<hr class=\"f-rule\">\r\n        ");
        __builder.AddMarkupContent(144, "<h2 class=\"h-section\">تغيير الرمز السري</h2>\r\n        ");
        __builder.AddMarkupContent(145, "<label class=\"f-label\" for=\"set-pin-current\">الرمز الحالي</label>\r\n        ");
        __builder.OpenElement(146, "input");
        __builder.AddAttribute(147, "id", "set-pin-current");
        // type password masks the entry. maxlength 12 limits what the browser lets the user type
        // but does not limit what the view model accepts.
        __builder.AddAttribute(148, "type", "password");
        __builder.AddAttribute(149, "class", "compact ltr");
        __builder.AddAttribute(150, "maxlength", "12");
        // inputmode numeric only asks for a numeric keyboard. Any characters can still reach
        // CurrentPin, so checking the PIN's format is left to ChangePinCommand.
        __builder.AddAttribute(151, "inputmode", "numeric");
        // The current-password and new-password autocomplete hints on the three PIN fields tell
        // browser password managers which field is which.
        __builder.AddAttribute(152, "autocomplete", "current-password");
        __builder.AddAttribute(153, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(Vm.CurrentPin));
        // Each PIN field updates its own view-model property on every keystroke. Comparing NewPin
        // with ConfirmPin is left to the command, since this screen does not compare them.
        __builder.AddAttribute(154, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, delegate(Microsoft.AspNetCore.Components.ChangeEventArgs e) {     Vm.CurrentPin = Text(e); return; })
);
        __builder.CloseElement();
        __builder.AddMarkupContent(155, "\r\n        ");
        __builder.AddMarkupContent(156, "<label class=\"f-label\" for=\"set-pin-new\">الرمز الجديد</label>\r\n        ");
        __builder.OpenElement(157, "input");
        __builder.AddAttribute(158, "id", "set-pin-new");
        __builder.AddAttribute(159, "type", "password");
        __builder.AddAttribute(160, "class", "compact ltr");
        __builder.AddAttribute(161, "maxlength", "12");
        __builder.AddAttribute(162, "inputmode", "numeric");
        __builder.AddAttribute(163, "autocomplete", "new-password");
        __builder.AddAttribute(164, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(Vm.NewPin));
        __builder.AddAttribute(165, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, delegate(Microsoft.AspNetCore.Components.ChangeEventArgs e) {     Vm.NewPin = Text(e); return; })
);
        __builder.CloseElement();
        __builder.AddMarkupContent(166, "\r\n        ");
        __builder.AddMarkupContent(167, "<label class=\"f-label\" for=\"set-pin-confirm\">تأكيد الرمز الجديد</label>\r\n        ");
        __builder.OpenElement(168, "input");
        __builder.AddAttribute(169, "id", "set-pin-confirm");
        __builder.AddAttribute(170, "type", "password");
        __builder.AddAttribute(171, "class", "compact ltr");
        __builder.AddAttribute(172, "maxlength", "12");
        __builder.AddAttribute(173, "inputmode", "numeric");
        __builder.AddAttribute(174, "autocomplete", "new-password");
        __builder.AddAttribute(175, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(Vm.ConfirmPin));
        __builder.AddAttribute(176, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, delegate(Microsoft.AspNetCore.Components.ChangeEventArgs e) {     Vm.ConfirmPin = Text(e); return; })
);
        __builder.CloseElement();
        __builder.AddMarkupContent(177, "\r\n        ");
        __builder.OpenElement(178, "div");
        __builder.AddAttribute(179, "class", "row end");
        __builder.OpenComponent<Btn>(180);
        __builder.AddComponentParameter(181, "Text", "تغيير الرمز");
        // One command uses all three PIN fields, and its result is shown through PinMessageAr.
        __builder.AddComponentParameter(182, "Command", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Windows.Input.ICommand>(Vm.ChangePinCommand));
        __builder.AddComponentParameter(183, "Class", "f-btn-200");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(184, "\r\n        ");
        __builder.OpenComponent<WarnLine>(185);
        __builder.AddComponentParameter(186, "Text", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(Vm.PinMessageAr));
        __builder.CloseComponent();
        __builder.AddMarkupContent(187, "\r\n\r\n        <hr class=\"f-rule\">\r\n        ");
        __builder.AddMarkupContent(188, "<h2 class=\"h-section\">العتبات</h2>\r\n        ");
        __builder.AddMarkupContent(189, "<label class=\"f-label\" for=\"set-expiry\">تنبيه قرب انتهاء الصلاحية عند الصندوق (أيام)</label>\r\n        ");
        __builder.OpenElement(190, "input");
        __builder.AddAttribute(191, "id", "set-expiry");
        __builder.AddAttribute(192, "class", "compact ltr f-w140");
        __builder.AddAttribute(193, "inputmode", "numeric");
        // The threshold fields are bound to string properties, since Text returns a string. So
        // NearExpiryWarnDays and the fields after it hold the typed text, and turning it into
        // numbers happens when the view model saves.
        __builder.AddAttribute(194, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(Vm.NearExpiryWarnDays));
        __builder.AddAttribute(195, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, delegate(Microsoft.AspNetCore.Components.ChangeEventArgs e) {     Vm.NearExpiryWarnDays = Text(e); return; })
);
        __builder.CloseElement();
        __builder.AddMarkupContent(196, "\r\n        ");
        __builder.AddMarkupContent(197, "<label class=\"f-label\" for=\"set-cutoff\">بداية اليوم المحاسبي (دقائق بعد منتصف الليل)</label>\r\n        ");
        __builder.OpenElement(198, "input");
        __builder.AddAttribute(199, "id", "set-cutoff");
        __builder.AddAttribute(200, "class", "compact ltr f-w140");
        __builder.AddAttribute(201, "inputmode", "numeric");
        // DayCutoffMinutes counts minutes after midnight, so, for example, 120 would start the
        // accounting day at 02:00. The value is passed on as typed.
        __builder.AddAttribute(202, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(Vm.DayCutoffMinutes));
        __builder.AddAttribute(203, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, delegate(Microsoft.AspNetCore.Components.ChangeEventArgs e) {     Vm.DayCutoffMinutes = Text(e); return; })
);
        __builder.CloseElement();
        __builder.AddMarkupContent(204, "\r\n        ");
        __builder.AddMarkupContent(205, "<label class=\"f-label\" for=\"set-jump\">تنبيه قفزة السعر عند الاستيراد (٪ ، ٠ = إيقاف)</label>\r\n        ");
        __builder.OpenElement(206, "input");
        __builder.AddAttribute(207, "id", "set-jump");
        __builder.AddAttribute(208, "class", "compact ltr f-w140");
        __builder.AddAttribute(209, "inputmode", "numeric");
        // The label says 0 turns the price jump warning off. The value is kept as text here and
        // read when the thresholds are saved.
        __builder.AddAttribute(210, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(Vm.PriceJumpWarnPercent));
        __builder.AddAttribute(211, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, delegate(Microsoft.AspNetCore.Components.ChangeEventArgs e) {     Vm.PriceJumpWarnPercent = Text(e); return; })
);
        __builder.CloseElement();
        __builder.AddMarkupContent(212, "\r\n        ");
        __builder.AddMarkupContent(213, "<label class=\"f-label\" for=\"set-maxline\">أقصى خصم على السطر (٪ ، اتركه فارغًا لبلا حدّ)</label>\r\n        ");
        __builder.OpenElement(214, "input");
        __builder.AddAttribute(215, "id", "set-maxline");
        __builder.AddAttribute(216, "class", "compact ltr f-w140");
        __builder.AddAttribute(217, "inputmode", "numeric");
        // An empty field means no limit, according to the label. Text passes "" through, so the
        // view model can tell a blank field apart from "0".
        __builder.AddAttribute(218, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(Vm.MaxLineDiscountPercent));
        __builder.AddAttribute(219, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, delegate(Microsoft.AspNetCore.Components.ChangeEventArgs e) {     Vm.MaxLineDiscountPercent = Text(e); return; })
);
        __builder.CloseElement();
        __builder.AddMarkupContent(220, "\r\n        ");
        // Going over the limit only shows a warning to the cashier and does not block the
        // discount. Every line discount still needs a pharmacist's approval.
        __builder.AddMarkupContent(221, "<p class=\"muted f-note\">تجاوز الحدّ يُظهر تنبيهًا للكاشير ولا يمنع الخصم. كل خصم على سطر يحتاج موافقة صيدلاني في كل الأحوال.</p>\r\n        ");
        __builder.AddMarkupContent(222, "<label class=\"f-label\" for=\"set-maxinv\">أقصى خصم على الفاتورة (٪ ، اتركه فارغًا لبلا حدّ)</label>\r\n        ");
        __builder.OpenElement(223, "input");
        __builder.AddAttribute(224, "id", "set-maxinv");
        __builder.AddAttribute(225, "class", "compact ltr f-w140");
        __builder.AddAttribute(226, "inputmode", "numeric");
        // Bound like the line limit, where an empty field means no limit. The note under it adds a
        // warning when an invoice discount brings the price below cost, even inside the limit.
        __builder.AddAttribute(227, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(Vm.MaxInvoiceDiscountPercent));
        __builder.AddAttribute(228, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, delegate(Microsoft.AspNetCore.Components.ChangeEventArgs e) {     Vm.MaxInvoiceDiscountPercent = Text(e); return; })
);
        __builder.CloseElement();
        __builder.AddMarkupContent(229, "\r\n        ");
        __builder.AddMarkupContent(230, "<p class=\"muted f-note\">وفوقَ ذلك يُنبّه البرنامج حين ينزل الخصم بالفاتورة تحت الكلفة — ولو كان داخل الحدّ.</p>\r\n        ");
        __builder.AddMarkupContent(231, "<label class=\"f-label\" for=\"set-margin\">الهامش الثابت لاقتراح سعر البيع (٪)</label>\r\n        ");
        __builder.OpenElement(232, "input");
        __builder.AddAttribute(233, "id", "set-margin");
        __builder.AddAttribute(234, "class", "compact ltr f-w140");
        __builder.AddAttribute(235, "inputmode", "numeric");
        // The margin only suggests a sale price. The note under it says rounding up to the cash
        // step sets the stored price, so the amount actually charged can be higher than the margin
        // alone gives.
        __builder.AddAttribute(236, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(Vm.DefaultMarginPercent));
        __builder.AddAttribute(237, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, delegate(Microsoft.AspNetCore.Components.ChangeEventArgs e) {     Vm.DefaultMarginPercent = Text(e); return; })
);
        __builder.CloseElement();
        __builder.AddMarkupContent(238, "\r\n        ");
        __builder.AddMarkupContent(239, "<p class=\"muted f-note\">الهامش يقترح السعر، والتقريب لفوق إلى خطوة النقد هو الذي يحكم ويُخزّن — فالمحصّل الفعلي أعلى ممّا تكتب.</p>\r\n        ");
        __builder.AddMarkupContent(240, "<p class=\"muted f-note\">التنبيه ينبّه فقط — الدواء الصالح يُباع بسعره الطبيعي حتى يوم انتهائه، والمنتهي لا يُباع أبدًا.</p>\r\n        ");
        __builder.OpenElement(241, "div");
        __builder.AddAttribute(242, "class", "row end");
        __builder.OpenComponent<Btn>(243);
        __builder.AddComponentParameter(244, "Kind", "primary");
        __builder.AddComponentParameter(245, "Text", "حفظ العتبات");
        // The five threshold fields are saved by this one command, and its message appears in the
        // WarnLine below it.
        __builder.AddComponentParameter(246, "Command", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Windows.Input.ICommand>(Vm.SaveThresholdsCommand));
        __builder.AddComponentParameter(247, "Class", "f-btn-200");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(248, "\r\n        ");
        __builder.OpenComponent<WarnLine>(249);
        __builder.AddComponentParameter(250, "Text", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(Vm.ThresholdMessageAr));
        __builder.CloseComponent();
        __builder.AddMarkupContent(251, "\r\n\r\n        <hr class=\"f-rule\">\r\n        ");
        __builder.AddMarkupContent(252, "<h2 class=\"h-section\">مصفوفة موافقات المالك</h2>\r\n        ");
        // Stock write-off has no input because it always asks for approval by PIN. Only the three
        // thresholds below it can be configured.
        __builder.AddMarkupContent(253, "<div class=\"f-medium\">إتلاف مخزون — دائمًا</div>\r\n        ");
        __builder.AddMarkupContent(254, "<p class=\"muted f-note\">لا عتبة له: كل إتلاف يطلب موافقة بالرمز السري، مهما كانت الكمية.</p>\r\n        ");
        __builder.AddMarkupContent(255, "<label class=\"f-label\" for=\"set-expense\">مصروف كبير — يطلب موافقة عند هذا المبلغ فأكثر (دينار)</label>\r\n        ");
        __builder.OpenElement(256, "input");
        __builder.AddAttribute(257, "id", "set-expense");
        __builder.AddAttribute(258, "class", "compact ltr f-w140");
        __builder.AddAttribute(259, "inputmode", "numeric");
        // The expense threshold is in dinars and asks for approval at or above this amount. The
        // note says 0 means every expense needs approval.
        __builder.AddAttribute(260, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(Vm.LargeExpenseDinars));
        __builder.AddAttribute(261, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, delegate(Microsoft.AspNetCore.Components.ChangeEventArgs e) {     Vm.LargeExpenseDinars = Text(e); return; })
);
        __builder.CloseElement();
        __builder.AddMarkupContent(262, "\r\n        ");
        __builder.AddMarkupContent(263, "<p class=\"muted f-note\">٠ يعني موافقة على كل مصروف — وهو الوضع الحالي.</p>\r\n        ");
        __builder.AddMarkupContent(264, "<label class=\"f-label\" for=\"set-shortage\">نقص جرد — يطلب موافقة عند هذا النقص فأكثر في الدفعة الواحدة (وحدة)</label>\r\n        ");
        __builder.OpenElement(265, "input");
        __builder.AddAttribute(266, "id", "set-shortage");
        __builder.AddAttribute(267, "class", "compact ltr f-w140");
        __builder.AddAttribute(268, "inputmode", "numeric");
        // Only a shortage counts toward this threshold, in units per batch; a surplus never asks
        // for approval. 0 means any shortage needs approval.
        __builder.AddAttribute(269, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(Vm.StockCountShortageUnits));
        __builder.AddAttribute(270, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, delegate(Microsoft.AspNetCore.Components.ChangeEventArgs e) {     Vm.StockCountShortageUnits = Text(e); return; })
);
        __builder.CloseElement();
        __builder.AddMarkupContent(271, "\r\n        ");
        __builder.AddMarkupContent(272, "<p class=\"muted f-note\">يُقاس على النقص وحده — الزيادة لا تطلب موافقة. ٠ يعني موافقة على أي نقص.</p>\r\n        ");
        __builder.AddMarkupContent(273, "<label class=\"f-label\" for=\"set-pricecut\">خفض سعر — يطلب موافقة عند هذه النسبة فأكثر (٪ من السعر القديم)</label>\r\n        ");
        __builder.OpenElement(274, "input");
        __builder.AddAttribute(275, "id", "set-pricecut");
        __builder.AddAttribute(276, "class", "compact ltr f-w140");
        __builder.AddAttribute(277, "inputmode", "numeric");
        // A price cut is measured as a percentage of the old price, for example 100 down to 85 is
        // a 15% cut, which asks for approval when this field is 15 or lower. Raising a price never
        // asks for approval.
        __builder.AddAttribute(278, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(Vm.PriceCutPercent));
        __builder.AddAttribute(279, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, delegate(Microsoft.AspNetCore.Components.ChangeEventArgs e) {     Vm.PriceCutPercent = Text(e); return; })
);
        __builder.CloseElement();
        __builder.AddMarkupContent(280, "\r\n        ");
        __builder.AddMarkupContent(281, "<p class=\"muted f-note\">رفع السعر لا يطلب موافقة. ٠ يعني موافقة على أي خفض.</p>\r\n        ");
        __builder.OpenElement(282, "div");
        __builder.AddAttribute(283, "class", "row end");
        __builder.OpenComponent<Btn>(284);
        __builder.AddComponentParameter(285, "Kind", "primary");
        __builder.AddComponentParameter(286, "Text", "حفظ المصفوفة");
        // The approval matrix is saved separately from the other thresholds, and its result
        // appears in ApprovalMessageAr.
        __builder.AddComponentParameter(287, "Command", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Windows.Input.ICommand>(Vm.SaveApprovalMatrixCommand));
        __builder.AddComponentParameter(288, "Class", "f-btn-200");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(289, "\r\n        ");
        __builder.OpenComponent<WarnLine>(290);
        __builder.AddComponentParameter(291, "Text", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(Vm.ApprovalMessageAr));
        __builder.CloseComponent();
        __builder.AddMarkupContent(292, "\r\n\r\n        <hr class=\"f-rule\">\r\n        ");
        __builder.AddMarkupContent(293, "<h2 class=\"h-section\">النسخ الاحتياطي</h2>");

        // Same split as the printer section, with its own sequence numbers per branch. A web
        // session shows only a note and builds no backup path field.
        if (Session.IsWeb)
        {
        __builder.AddMarkupContent(294, "<p class=\"muted f-note\">النسخ الاحتياطي يُدار من جهاز الصيدلية.</p>");
        }
        else
        {
        __builder.AddMarkupContent(295, "<label class=\"f-label\" for=\"set-backup\">الوجهة الثانية (فلاشة أو مسار على الشبكة)</label>\r\n            ");
        __builder.OpenElement(296, "input");
        __builder.AddAttribute(297, "id", "set-backup");
        __builder.AddAttribute(298, "class", "compact ltr");
        __builder.AddAttribute(299, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(Vm.SecondaryBackupPath));
        // The second backup destination can be a removable drive or a network path. The note under
        // it says that leaving it empty means there is no second copy and the bell keeps warning
        // about that.
        __builder.AddAttribute(300, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, delegate(Microsoft.AspNetCore.Components.ChangeEventArgs e) {         Vm.SecondaryBackupPath = Text(e); return; })
);
        __builder.CloseElement();
        __builder.AddMarkupContent(301, "\r\n            ");
        __builder.AddMarkupContent(302, "<p class=\"muted f-note\">نسخة على نفس القرص لا تنجو من عطب القرص. اتركه فارغًا ولن تكون لديك وجهة ثانية — وسيبقى الجرس ينبّهك بذلك.</p>\r\n            ");
        // The warning says backups are written unencrypted. It is static markup and does not
        // depend on any view-model state.
        __builder.AddMarkupContent(303, "<p class=\"warn-text f-note\">النسخ الاحتياطية غير مشفّرة. من يحمل الفلاشة يقرأ كل شيء فيها — احفظها في مكان تثق به.</p>\r\n            ");
        __builder.OpenElement(304, "div");
        __builder.AddAttribute(305, "class", "row end");
        __builder.OpenComponent<Btn>(306);
        __builder.AddComponentParameter(307, "Kind", "primary");
        __builder.AddComponentParameter(308, "Text", "حفظ وجهة النسخ");
        // Saves only SecondaryBackupPath. Its result appears in BackupMessageAr, which is shown
        // only on the desktop branch.
        __builder.AddComponentParameter(309, "Command", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Windows.Input.ICommand>(Vm.SaveBackupDestinationCommand));
        __builder.AddComponentParameter(310, "Class", "f-btn-200");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(311, "\r\n            ");
        __builder.OpenComponent<WarnLine>(312);
        __builder.AddComponentParameter(313, "Text", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(Vm.BackupMessageAr));
        __builder.CloseComponent();
        }
        // Closes the column opened at sequence 2. It must come before the outer close so the
        // nesting matches the opens.
        __builder.CloseElement();
        // Closes the outer screen container opened at sequence 0.
        __builder.CloseElement();
    }
}
