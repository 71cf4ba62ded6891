/*
 * Renders one screen as three side-by-side columns and a status footer, binding its inputs, lists
 * and buttons to members of Vm. The first column searches and lists registered ingredients and has
 * a form to register a new one or retire one. The second finds an item, lists that item's
 * composition, and takes a strength, unit and primary flag for attaching or detaching an
 * ingredient. The third lists items returned in Vm.SharesIngredient. Text inputs write back to Vm
 * on each keystroke, clicks on rows in the first three lists set Vm's Selected members, each
 * button hands one of Vm's ICommand members to Btn, and after the first render Vm.LoadCommand is
 * passed to Run once.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Screens;

/// <summary>شاشة «المادّة الفعّالة».</summary>
public class IngredientRegisterView : VmView<AlsaNor.Desktop.ViewModels.IngredientRegisterViewModel>
{
    /// <summary>
    /// Builds the whole screen from Vm's current values in one pass. Blazor calls it on each render
    /// and diffs the result against the previous tree, so this method keeps no state of its own
    /// between renders; everything shown comes from Vm at the moment of rendering.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The integer in each builder call is a fixed sequence number that Blazor's diff uses to
        // pair frames between renders. The numbers rise in source order, and inside loops they
        // repeat on every iteration. They must stay literal constants in this order, or the diff
        // pairs the wrong frames and elements get patched or rebuilt incorrectly.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "d-tab d-pad-16");
        // Heading and explanatory text go in as one markup block. Blazor inserts it as raw HTML
        // and compares it only as a whole string, so any edit here must keep the HTML well formed.
        __builder.AddMarkupContent(2, "<div class=\"d-mb-12\"><h1 class=\"h-screen\">المادّة الفعّالة</h1>\r\n        <div class=\"muted d-mt-6\">سجّل المادّةَ العلميّة، ثمّ اربطها بالصنف مع تركيزها. السجلُّ يبدأ فارغًا ويُملأ يدويًّا — قوائمُ الأدوية المرفقة لا تحمل المادّة الفعّالة، بل وصفَ المنتج.</div></div>\r\n\r\n    ");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "d-ingr-body");
        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "col");
        __builder.OpenElement(7, "div");
        __builder.AddAttribute(8, "class", "row");
        __builder.OpenElement(9, "input");
        __builder.AddAttribute(10, "class", "grow");
        // The box shows Vm.IngredientSearch, and the oninput handler assigns it back through Text
        // on each keystroke, so box and property stay in step. The handler only assigns the
        // property; the button beside it passes Vm.LoadCommand to Btn.
        __builder.AddAttribute(11, "value", Vm.IngredientSearch);
        __builder.AddAttribute<ChangeEventArgs>(12, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { Vm.IngredientSearch = Text(e); }));
        __builder.AddAttribute(13, "aria-label", "ابحث عن مادّة");
        __builder.CloseElement();
        __builder.AddMarkupContent(14, "\r\n                ");
        __builder.OpenComponent<Btn>(15);
        __builder.AddComponentParameter(16, "Text", "ابحث");
        __builder.AddComponentParameter(17, "Class", "d-w100");
        // The cast and TypeCheck only give the parameter its static ICommand type, and Btn
        // receives the same command object that Vm exposes. The same pattern is used for every
        // button on this screen.
        __builder.AddComponentParameter(18, "Command", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Windows.Input.ICommand>((System.Windows.Input.ICommand)Vm.LoadCommand));
        __builder.AddComponentParameter(19, "tabindex", "-1");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(20, "\r\n            ");
        __builder.OpenElement(21, "div");
        __builder.AddAttribute(22, "class", "table-wrap d-minh-180 d-fill");
        __builder.OpenElement(23, "table");
        __builder.AddAttribute(24, "class", "care-table");
        __builder.AddMarkupContent(25, "<thead><tr><th style=\"width:190px\">المادّة</th>\r\n                            <th style=\"width:130px\">بالعربيّة</th>\r\n                            <th>مسجَّلة في</th></tr></thead>\r\n                    ");
        __builder.OpenElement(26, "tbody");
        // Adds one row for each entry of Vm.Ingredients. When the collection is empty the tbody
        // stays without rows, and the empty-state block after the table becomes visible instead.
        foreach (var ingredient in Vm.Ingredients)
        {
            __builder.OpenElement(27, "tr");
            // Static object.Equals tolerates a null SelectedIngredient and otherwise uses the
            // entry's own Equals. For example, the selected row gets the class "clickable
            // selected", while for any other row the null concatenates as nothing and the class is
            // "clickable " with a trailing space.
            __builder.AddAttribute(28, "class", "clickable " + (Equals(ingredient, Vm.SelectedIngredient) ? "selected" : null));
            // Each foreach iteration has its own ingredient variable, so each row's handler
            // assigns its own entry and not the last one in the list. Creating the callback with
            // this as receiver routes the event through this component.
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(29, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
            () => Vm.SelectedIngredient = ingredient));
            // Keying the row by its entry object lets Blazor keep each row's element with its
            // entry when the list is reordered or filtered. Blazor rejects sibling elements whose
            // keys are equal, so Vm.Ingredients must not hold two entries that compare equal.
            __builder.SetKey(ingredient);
            __builder.OpenElement(30, "td");
            __builder.AddAttribute(31, "class", "ellipsis");
            __builder.OpenElement(32, "span");
            __builder.AddAttribute(33, "dir", "auto");
            // dir=auto lets the browser take the span's text direction from the name's own
            // characters, so a Latin name keeps left-to-right order whatever direction surrounds
            // it.
            __builder.AddContent(34, ingredient.NameEn);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(35, "\r\n                                ");
            __builder.OpenElement(36, "td");
            __builder.AddAttribute(37, "class", "ellipsis");
            __builder.AddContent(38, ingredient.NameAr);
            __builder.CloseElement();
            __builder.AddMarkupContent(39, "\r\n                                ");
            __builder.OpenElement(40, "td");
            __builder.AddAttribute(41, "class", "ellipsis");
            __builder.AddContent(42, ingredient.ItemsAr);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(43, "\r\n                ");
        __builder.OpenComponent<CareStateBlock>(44);
        // Visible is true only when Vm.Ingredients has no entries. The block is added to the tree
        // either way and receives the flag, so its position in the diff does not shift.
        __builder.AddComponentParameter(45, "Visible", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(Vm.Ingredients.Count == 0));
        __builder.AddComponentParameter(46, "Title", "لا مادّةَ مسجَّلة بعد");
        __builder.AddComponentParameter(47, "Detail", "ابدأ بالأدوية التي يُطلب منك بديلٌ لها. القوائمُ المرفقة لا تحمل المادّة الفعّالة، فالسجلُّ يُملأ يدويًّا.");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(48, "\r\n            ");
        __builder.OpenElement(49, "div");
        __builder.AddAttribute(50, "class", "d-ingr-new");
        // The for attributes tie these labels to the inputs with ids ing-en and ing-ar below.
        // Clicking a label focuses its input, and the label names the input for assistive
        // technology. Renaming an id on one side without the other breaks this pairing.
        __builder.AddMarkupContent(51, "<label for=\"ing-en\">الاسم العلميّ (إنجليزيّ)</label>\r\n                ");
        __builder.AddMarkupContent(52, "<label for=\"ing-ar\">بالعربيّة (اختياريّ)</label>\r\n                <span></span>\r\n                ");
        __builder.OpenElement(53, "input");
        __builder.AddAttribute(54, "id", "ing-en");
        __builder.AddAttribute(55, "class", "ltr");
        // The draft English and Arabic names live only in Vm.NewNameEn and Vm.NewNameAr. The view
        // passes nothing to the register button except the command object.
        __builder.AddAttribute(56, "value", Vm.NewNameEn);
        __builder.AddAttribute<ChangeEventArgs>(57, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { Vm.NewNameEn = Text(e); }));
        __builder.CloseElement();
        __builder.AddMarkupContent(58, "\r\n                ");
        __builder.OpenElement(59, "input");
        __builder.AddAttribute(60, "id", "ing-ar");
        __builder.AddAttribute(61, "value", Vm.NewNameAr);
        __builder.AddAttribute<ChangeEventArgs>(62, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { Vm.NewNameAr = Text(e); }));
        __builder.CloseElement();
        __builder.AddMarkupContent(63, "\r\n                ");
        __builder.OpenComponent<Btn>(64);
        __builder.AddComponentParameter(65, "Text", "سجّل");
        __builder.AddComponentParameter(66, "Class", "d-w100");
        __builder.AddComponentParameter(67, "Command", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Windows.Input.ICommand>((System.Windows.Input.ICommand)Vm.RegisterIngredientCommand));
        __builder.AddComponentParameter(68, "tabindex", "-1");
        __builder.CloseComponent();
        __builder.AddMarkupContent(69, "\r\n                ");
        __builder.OpenElement(70, "div");
        __builder.AddAttribute(71, "class", "d-span-all row d-mt-0");
        __builder.OpenComponent<Btn>(72);
        __builder.AddComponentParameter(73, "Text", "اسحب المادّة من السجلّ");
        __builder.AddComponentParameter(74, "Class", "d-w200 d-push-end");
        __builder.AddComponentParameter(75, "Command", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Windows.Input.ICommand>((System.Windows.Input.ICommand)Vm.RetireIngredientCommand));
        __builder.AddComponentParameter(76, "tabindex", "-1");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(77, "\r\n\r\n        ");
        __builder.OpenElement(78, "div");
        __builder.AddAttribute(79, "class", "col");
        __builder.OpenElement(80, "div");
        __builder.AddAttribute(81, "class", "row");
        __builder.OpenElement(82, "input");
        __builder.AddAttribute(83, "class", "grow");
        __builder.AddAttribute(84, "value", Vm.ItemSearch);
        __builder.AddAttribute<ChangeEventArgs>(85, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { Vm.ItemSearch = Text(e); }));
        __builder.AddAttribute(86, "aria-label", "ابحث عن صنف");
        __builder.CloseElement();
        __builder.AddMarkupContent(87, "\r\n                ");
        __builder.OpenComponent<Btn>(88);
        __builder.AddComponentParameter(89, "Text", "ابحث عن صنف");
        __builder.AddComponentParameter(90, "Class", "d-w140");
        __builder.AddComponentParameter(91, "Command", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Windows.Input.ICommand>((System.Windows.Input.ICommand)Vm.SearchItemsCommand));
        __builder.AddComponentParameter(92, "tabindex", "-1");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(93, "\r\n            ");
        __builder.OpenElement(94, "div");
        __builder.AddAttribute(95, "class", "table-wrap d-list d-maxh-110");
        // The item list is made of div rows with role=option rather than table rows. A clicked row
        // stores its item in Vm.SelectedItem, and the same per-iteration capture as in the
        // ingredient table applies here.
        foreach (var item in Vm.Items)
        {
            __builder.OpenElement(96, "div");
            __builder.AddAttribute(97, "class", "d-list-item clickable " + (Equals(item, Vm.SelectedItem) ? "selected" : null));
            __builder.AddAttribute(98, "role", "option");
            // aria-selected uses the same Equals test as the selected class, so the styling and
            // the state reported to assistive technology agree on which item is selected.
            __builder.AddAttribute(99, "aria-selected", Equals(item, Vm.SelectedItem));
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(100, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
            () => Vm.SelectedItem = item));
            __builder.SetKey(item);
            __builder.AddContent(101, item.NameAr);
            __builder.CloseElement();
        }
        // This empty-state block sits inside the list container after the rows, so it takes the
        // list's place when Vm.Items is empty.
        __builder.OpenComponent<CareStateBlock>(102);
        __builder.AddComponentParameter(103, "Visible", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(Vm.Items.Count == 0));
        __builder.AddComponentParameter(104, "Class", "d-state-tight");
        __builder.AddComponentParameter(105, "Title", "ابحث عن الصنف");
        __builder.AddComponentParameter(106, "Detail", "اكتب جزءًا من اسم الدواء لتظهر تركيبتُه وتُضاف إليها المواد.");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(107, "\r\n            ");
        __builder.OpenElement(108, "div");
        __builder.AddAttribute(109, "class", "table-wrap d-minh-150 d-fill");
        __builder.OpenElement(110, "table");
        __builder.AddAttribute(111, "class", "care-table");
        __builder.AddMarkupContent(112, "<thead><tr><th style=\"width:180px\">المادّة</th>\r\n                            <th style=\"width:110px\">التركيز</th>\r\n                            <th></th></tr></thead>\r\n                    ");
        __builder.OpenElement(113, "tbody");
        // Composition rows follow the same pattern as the ingredient table: one keyed row per
        // entry, with a click that stores the entry in Vm.SelectedComposition.
        foreach (var part in Vm.Composition)
        {
            __builder.OpenElement(114, "tr");
            __builder.AddAttribute(115, "class", "clickable " + (Equals(part, Vm.SelectedComposition) ? "selected" : null));
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(116, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
            () => Vm.SelectedComposition = part));
            __builder.SetKey(part);
            __builder.OpenElement(117, "td");
            __builder.AddAttribute(118, "class", "ellipsis");
            __builder.OpenElement(119, "span");
            __builder.AddAttribute(120, "dir", "auto");
            __builder.AddContent(121, part.NameEn);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(122, "\r\n                                ");
            __builder.OpenElement(123, "td");
            __builder.AddAttribute(124, "class", "ellipsis num ltr");
            // StrengthAr and PrimaryAr are shown exactly as Vm supplies them. No formatting of the
            // strength or of the primary flag happens in this view.
            __builder.AddContent(125, part.StrengthAr);
            __builder.CloseElement();
            __builder.AddMarkupContent(126, "\r\n                                ");
            __builder.OpenElement(127, "td");
            __builder.AddAttribute(128, "class", "ellipsis");
            __builder.AddContent(129, part.PrimaryAr);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(130, "\r\n                ");
        __builder.OpenComponent<CareStateBlock>(131);
        __builder.AddComponentParameter(132, "Visible", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(Vm.Composition.Count == 0));
        __builder.AddComponentParameter(133, "Title", "لا تركيبةَ مسجَّلةٌ لهذا الصنف");
        __builder.AddComponentParameter(134, "Detail", "اختر مادّةً من السجلّ على اليمين، واكتب التركيز، ثمّ اضغط «اربط».");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(135, "\r\n            ");
        __builder.OpenElement(136, "div");
        __builder.AddAttribute(137, "class", "d-ingr-attach");
        __builder.AddMarkupContent(138, "<label for=\"ing-strength\">التركيز</label>\r\n                <span></span>\r\n                <span></span>\r\n                <span></span>\r\n                ");
        __builder.OpenElement(139, "input");
        __builder.AddAttribute(140, "id", "ing-strength");
        __builder.AddAttribute(141, "class", "ltr d-minw-90");
        // StrengthText is kept as raw text. inputmode=decimal only asks on-screen keyboards for a
        // numeric layout and does not block other characters, and this view does no parsing or
        // checking of the value.
        __builder.AddAttribute(142, "inputmode", "decimal");
        __builder.AddAttribute(143, "value", Vm.StrengthText);
        __builder.AddAttribute<ChangeEventArgs>(144, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { Vm.StrengthText = Text(e); }));
        __builder.CloseElement();
        __builder.AddMarkupContent(145, "\r\n                ");
        __builder.OpenElement(146, "select");
        __builder.AddAttribute(147, "class", "d-minw-90");
        // The select shows Vm.StrengthUnit and writes back on onchange, which fires only when the
        // user picks a different option. Each option's value and its label are the same unit
        // string from Vm.Units.
        __builder.AddAttribute(148, "value", Vm.StrengthUnit);
        __builder.AddAttribute<ChangeEventArgs>(149, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { Vm.StrengthUnit = Text(e); }));
        __builder.AddAttribute(150, "aria-label", "وحدة التركيز");
        foreach (var unit in Vm.Units)
        {
            __builder.OpenElement(151, "option");
            __builder.AddAttribute(152, "value", unit);
            __builder.AddContent(153, unit);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(154, "\r\n                ");
        __builder.OpenElement(155, "label");
        __builder.AddAttribute(156, "class", "check");
        __builder.OpenElement(157, "input");
        __builder.AddAttribute(158, "type", "checkbox");
        __builder.AddAttribute(159, "checked", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(Vm.IsPrimary));
        // The pattern e.Value is true turns anything other than a boxed true, including a null
        // Value, into false. IsPrimary therefore never receives a null and always holds a definite
        // bool after a change.
        __builder.AddAttribute<ChangeEventArgs>(160, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { Vm.IsPrimary = e.Value is true; }));
        __builder.CloseElement();
        __builder.AddMarkupContent(161, "أساسيّة");
        __builder.CloseElement();
        __builder.AddMarkupContent(162, "\r\n                <span></span>\r\n                ");
        __builder.OpenElement(163, "div");
        __builder.AddAttribute(164, "class", "d-span-all row mt-8");
        __builder.OpenComponent<Btn>(165);
        __builder.AddComponentParameter(166, "Kind", "primary");
        __builder.AddComponentParameter(167, "Text", "اربط");
        __builder.AddComponentParameter(168, "Class", "d-w110");
        // Attach and detach each receive only their command object. The strength, unit and primary
        // flag reach Vm solely through the bindings above, so those bindings must have run before
        // either button is used.
        __builder.AddComponentParameter(169, "Command", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Windows.Input.ICommand>((System.Windows.Input.ICommand)Vm.AttachCommand));
        __builder.AddComponentParameter(170, "tabindex", "-1");
        __builder.CloseComponent();
        __builder.AddMarkupContent(171, "\r\n                    ");
        __builder.OpenComponent<Btn>(172);
        __builder.AddComponentParameter(173, "Text", "احذف من التركيبة");
        __builder.AddComponentParameter(174, "Class", "d-w160");
        __builder.AddComponentParameter(175, "Command", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Windows.Input.ICommand>((System.Windows.Input.ICommand)Vm.DetachCommand));
        __builder.AddComponentParameter(176, "tabindex", "-1");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(177, "\r\n\r\n        ");
        __builder.OpenElement(178, "div");
        __builder.AddAttribute(179, "class", "col");
        __builder.OpenComponent<Btn>(180);
        __builder.AddComponentParameter(181, "Text", "أصنافٌ تحمل المادّة نفسَها");
        __builder.AddComponentParameter(182, "Class", "d-w240 d-end");
        // The table below renders Vm.SharesIngredient. This view never writes that collection, so
        // the table's rows change only through Vm.
        __builder.AddComponentParameter(183, "Command", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Windows.Input.ICommand>((System.Windows.Input.ICommand)Vm.FindSharesIngredientCommand));
        __builder.AddComponentParameter(184, "tabindex", "-1");
        __builder.CloseComponent();
        __builder.AddMarkupContent(185, "\r\n            ");
        __builder.OpenComponent<CareBanner>(186);
        // SubstitutionCaveatAr is read from the type itself, not from Vm, so every instance of
        // this screen shows the same caveat text above the results table.
        __builder.AddComponentParameter(187, "Text", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(AlsaNor.Desktop.ViewModels.IngredientRegisterViewModel.SubstitutionCaveatAr));
        __builder.CloseComponent();
        __builder.AddMarkupContent(188, "\r\n            ");
        __builder.OpenElement(189, "div");
        __builder.AddAttribute(190, "class", "table-wrap d-minh-200 d-fill");
        __builder.OpenElement(191, "table");
        __builder.AddAttribute(192, "class", "care-table");
        __builder.AddMarkupContent(193, "<thead><tr><th style=\"width:200px\">الصنف</th>\r\n                            <th style=\"width:110px\">التركيز</th>\r\n                            <th>الرصيد</th></tr></thead>\r\n                    ");
        __builder.OpenElement(194, "tbody");
        foreach (var option in Vm.SharesIngredient)
        {
            __builder.OpenElement(195, "tr");
            // These rows have no click handler and no selected class. They are keyed by the option
            // object, so the same rule against equal sibling keys applies to Vm.SharesIngredient.
            __builder.SetKey(option);
            __builder.OpenElement(196, "td");
            __builder.AddAttribute(197, "class", "ellipsis");
            __builder.AddContent(198, option.NameAr);
            __builder.CloseElement();
            __builder.AddMarkupContent(199, "\r\n                                ");
            __builder.OpenElement(200, "td");
            __builder.AddAttribute(201, "class", "ellipsis num ltr");
            __builder.AddContent(202, option.StrengthAr);
            __builder.CloseElement();
            __builder.AddMarkupContent(203, "\r\n                                ");
            __builder.OpenElement(204, "td");
            __builder.AddAttribute(205, "class", "ellipsis num ltr");
            __builder.AddContent(206, option.StockAr);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(207, "\r\n                ");
        __builder.OpenComponent<CareStateBlock>(208);
        // Visible is true only while Vm.SharesIngredient has no entries, so this guidance replaces
        // the empty table until results exist.
        __builder.AddComponentParameter(209, "Visible", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(Vm.SharesIngredient.Count == 0));
        __builder.AddComponentParameter(210, "Title", "اختر مادّةً من التركيبة");
        __builder.AddComponentParameter(211, "Detail", "ثمّ اضغط الزرّ أعلاه لترى أيَّ الأصناف الأخرى سُجّلت لها المادّةُ نفسُها.");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(212, "\r\n\r\n    ");
        __builder.OpenElement(213, "div");
        __builder.AddAttribute(214, "class", "d-mt-12");
        // The status div is emitted only when StatusAr has visible characters. Null, empty or
        // whitespace-only text produces no element at all, so no blank line takes up space.
        if (!string.IsNullOrWhiteSpace(Vm.StatusAr))
        {
            __builder.OpenElement(215, "div");
            __builder.AddContent(216, Vm.StatusAr);
            __builder.CloseElement();
        }
        __builder.OpenComponent<CareBanner>(217);
        // The error banner is added on every render and gets ErrorMessageAr as it stands, even
        // when that is null or empty. How an empty message looks is left to CareBanner.
        __builder.AddComponentParameter(218, "Text", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(Vm.ErrorMessageAr));
        __builder.AddComponentParameter(219, "Class", "mt-8");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
    }
    protected override async System.Threading.Tasks.Task OnAfterRenderAsync(bool firstRender)
    {
        // Acts only when firstRender is true, so Vm.LoadCommand is handed to Run once per
        // component instance. The first paint therefore shows whatever Vm holds before that call.
        if (firstRender) await Run(Vm.LoadCommand, null);
    }
    /// <summary>
    /// Converts an input event's Value to text, with a null Value becoming the empty string. As a
    /// result, the string properties these handlers set on Vm receive "" rather than null.
    /// </summary>
    private static string Text(ChangeEventArgs e) => e.Value?.ToString() ?? string.Empty;
}
