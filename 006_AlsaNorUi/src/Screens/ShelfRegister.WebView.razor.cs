/*
 * Renders the shelf register screen from Vm. A header row holds refresh and label-print buttons, a
 * summary and the title. An error banner and a fixed note follow. The body has two parts: a
 * clickable shelf list on one side, and on the other a location input, a status line and a table
 * of batches with a per-row move button. Clicking a shelf writes Vm.SelectedShelf, and the table
 * reads Vm.Batches. On the first render the same load command that the refresh button uses is run
 * once.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.Rendering;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Screens;

public partial class ShelfRegisterView
{
    /// <summary>
    /// The fixed sequence numbers let the renderer match frames between renders. Inside each
    /// foreach the numbers repeat for every item, so SetKey is what tells the rows apart. Keep
    /// existing numbers unchanged when editing the markup.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "d-tab d-pad-16");

                __builder.OpenElement(2, "div");
                __builder.AddAttribute(3, "class", "d-shelf-head");

                __builder.OpenElement(4, "div");
                __builder.AddAttribute(5, "class", "row");
                __builder.OpenComponent<AlsaNor.Ui.Components.Btn>(6);
                __builder.AddComponentParameter(7, "Text", "تحديث");
                __builder.AddComponentParameter(8, "Class", "d-w120");
                // The refresh button and the first-render load below share LoadCommand, so a
                // manual refresh repeats the initial load.
                __builder.AddComponentParameter(9, "Command", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Windows.Input.ICommand>((Vm.LoadCommand)));
                __builder.AddComponentParameter(10, "tabindex", "-1");
                __builder.CloseComponent();
                __builder.AddMarkupContent(11, "\r\n            ");
                __builder.OpenComponent<AlsaNor.Ui.Components.Btn>(12);
                __builder.AddComponentParameter(13, "Text", "اطبع ملصق الرفّ");
                __builder.AddComponentParameter(14, "Class", "d-w170 d-ms-12");
                __builder.AddComponentParameter(15, "Command", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Windows.Input.ICommand>((Vm.PrintShelfLabelCommand)));
                // The parameter is the negation of CanPrintLabel, so the print button is enabled
                // only while Vm.CanPrintLabel is true.
                __builder.AddComponentParameter(16, "Disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(!Vm.CanPrintLabel));
                __builder.AddComponentParameter(17, "tabindex", "-1");
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.AddMarkupContent(18, "\r\n        ");
                __builder.OpenElement(19, "div");
                __builder.AddAttribute(20, "class", "muted ellipsis grow d-ms-16");
                __builder.AddContent(21, Vm.SummaryAr);
                __builder.CloseElement();
                __builder.AddMarkupContent(22, "\r\n        ");
                __builder.AddMarkupContent(23, "<div class=\"d-title\">الرفوف والمواقع</div>");
                __builder.CloseElement();
                __builder.AddMarkupContent(24, "\r\n\r\n    ");
                __builder.OpenComponent<AlsaNor.Ui.Components.CareBanner>(25);
                // The banner always gets the Error tone here, and its text comes straight from
                // Vm.ErrorMessageAr.
                __builder.AddComponentParameter(26, "Tone", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::AlsaNor.Desktop.Controls.BannerTone>((AlsaNor.Desktop.Controls.BannerTone.Error)));
                __builder.AddComponentParameter(27, "Text", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>((Vm.ErrorMessageAr)));
                __builder.AddComponentParameter(28, "Class", "d-mt-12");
                __builder.CloseComponent();
                __builder.AddMarkupContent(29, "\r\n\r\n    ");
                __builder.OpenElement(30, "div");
                __builder.AddAttribute(31, "class", "micro muted d-mt-12");
                __builder.AddContent(32, "«بلا موقع» يكبر وحدَه: الموقع يُكتب عند الاستلام فقط، والنقلُ بين الفروع وإنشاءُ الدفعة يدويًّا لا يكتبانه. صحِّح الرفَّ من هنا.");
                __builder.CloseElement();
                __builder.AddMarkupContent(33, "\r\n\r\n    ");
                __builder.OpenElement(34, "div");
                __builder.AddAttribute(35, "class", "d-shelf-body d-mt-12");

                __builder.OpenElement(36, "div");
                __builder.AddAttribute(37, "class", "table-wrap d-list d-shelf-list");

// One row is built per entry in Vm.Shelves, in the order that collection yields them.
foreach (ShelfLine shelf in Vm.Shelves)
{
                __builder.OpenElement(38, "div");
                // The casts to object? make this a reference comparison, which ignores any ==
                // defined on ShelfLine. For the selected shelf the class ends in "clickable
                // selected". For any other shelf the null is concatenated as an empty string,
                // leaving "clickable " with a trailing space.
                __builder.AddAttribute(39, "class", "d-list-item d-shelf-item clickable " + (((object?)(shelf) == Vm.SelectedShelf ? "selected" : null)));
                __builder.AddAttribute(40, "role", "option");
                // Given a bool, the renderer adds the attribute when the value is true and omits
                // it when it is false. So only the selected row carries aria-selected.
                __builder.AddAttribute(41, "aria-selected", (object?)shelf == (object?)Vm.SelectedShelf);
                __builder.AddAttribute(42, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () =>
                {
                    // Each foreach iteration captures its own shelf variable, so every row's
                    // handler selects that row's shelf. An EventCallback created with this as
                    // receiver re-renders the component afterwards, which moves the "selected"
                    // class.
                    Vm.SelectedShelf = shelf;
                }));
                // Keying by the shelf object keeps each row's element tied to the same ShelfLine
                // when Vm.Shelves is reordered or changes between renders.
                __builder.SetKey(shelf);
                __builder.OpenElement(43, "div");
                // Only the unlocated entry (IsUnlocated) gets the warning styling. Otherwise the
                // class is "d-h2 " with a trailing space.
                __builder.AddAttribute(44, "class", "d-h2 " + ((shelf.IsUnlocated ? "warn-text d-medium" : null)));
                __builder.AddContent(45, shelf.WhereAr);
                __builder.CloseElement();
                __builder.AddMarkupContent(46, "\r\n                    ");
                __builder.OpenElement(47, "div");
                __builder.AddAttribute(48, "class", "micro muted");
                __builder.AddContent(49, shelf.CountsAr);
                __builder.CloseElement();
                __builder.CloseElement();
}
                // The empty-state block sits inside the list container after the loop. It is made
                // visible only when Vm.Shelves.Count is 0, so the loop has then rendered nothing.
                __builder.OpenComponent<AlsaNor.Ui.Components.CareStateBlock>(50);
                __builder.AddComponentParameter(51, "Visible", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Boolean>((Vm.Shelves.Count == 0)));
                __builder.AddComponentParameter(52, "Title", "لا رفوف بعد");
                __builder.AddComponentParameter(53, "Detail", "يظهر الرفُّ هنا أوّلَ مرّةٍ تصل إليه دفعة. والاستلامُ وحدَه يكتب الموقع اليوم.");
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.AddMarkupContent(54, "\r\n        ");
                __builder.OpenElement(55, "div");
                __builder.AddAttribute(56, "class", "d-shelf-batches");
                __builder.OpenElement(57, "div");
                __builder.AddAttribute(58, "class", "row");
// The location input and the per-row move buttons are shown under the same Vm.CanCorrect check.
// When that check is false, an empty span with the same grow class takes the input's place in the
// row.
if (Vm.CanCorrect)
{
                __builder.OpenElement(59, "input");
                __builder.AddAttribute(60, "class", "grow d-pad-x12");
                // The value is written one way from Vm.NewLocation. Typed text returns only
                // through the oninput handler below.
                __builder.AddAttribute(61, "value", Vm.NewLocation);
                // The handler runs on every keystroke, not on blur. A null event value becomes an
                // empty string, so Vm.NewLocation is never set to null from here.
                __builder.AddAttribute(62, "oninput", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (global::Microsoft.AspNetCore.Components.ChangeEventArgs e) => { Vm.NewLocation = e.Value?.ToString() ?? string.Empty; }));
                __builder.CloseElement();
}
else
{
                __builder.AddMarkupContent(63, "<span class=\"grow\"></span>");
}
// A null, empty or whitespace-only status renders nothing at all, not an empty span.
if (!string.IsNullOrWhiteSpace(Vm.StatusAr))
{
                __builder.OpenElement(64, "span");
                __builder.AddAttribute(65, "class", "muted ellipsis d-ms-12");
                // The fixed max width works with the ellipsis class, so a long status is cut off
                // on one line instead of widening the row.
                __builder.AddAttribute(66, "style", "max-width:360px");
                __builder.AddContent(67, Vm.StatusAr);
                __builder.CloseElement();
}
                __builder.CloseElement();
                __builder.AddMarkupContent(68, "\r\n            ");
                __builder.OpenElement(69, "div");
                __builder.AddAttribute(70, "class", "table-wrap d-mt-12 d-fill");

                __builder.OpenElement(71, "table");
                __builder.AddAttribute(72, "class", "care-table");
                // Static header with five columns. The last column has no heading and holds the
                // action button in each row.
                __builder.AddMarkupContent(73, "<thead><tr><th>الصنف</th>\r\n                            <th style=\"width:100px\">الكميّة</th>\r\n                            <th style=\"width:130px\">تنتهي</th>\r\n                            <th style=\"width:150px\">الدفعة</th>\r\n                            <th style=\"width:130px\"></th></tr></thead>\r\n                    ");
                __builder.OpenElement(74, "tbody");

// One table row is built per entry in Vm.Batches, whichever shelf that collection currently
// reflects.
foreach (ShelfBatchLine batch in Vm.Batches)
{
                __builder.OpenElement(75, "tr");
                // Keying by the batch object keeps each row's cells and its button tied to the
                // same ShelfBatchLine across renders.
                __builder.SetKey(batch);
                __builder.OpenElement(76, "td");
                __builder.AddAttribute(77, "class", "ellipsis");
                __builder.AddContent(78, batch.NameAr);
                __builder.CloseElement();
                __builder.AddMarkupContent(79, "\r\n                                ");
                __builder.OpenElement(80, "td");
                // The quantity, expiry and batch cells all use left-to-right numeric styling,
                // while the name cell does not.
                __builder.AddAttribute(81, "class", "num ltr");
                __builder.AddContent(82, batch.QtyText);
                __builder.CloseElement();
                __builder.AddMarkupContent(83, "\r\n                                ");
                __builder.OpenElement(84, "td");
                __builder.AddAttribute(85, "class", "num ltr");
                __builder.AddContent(86, batch.ExpiryText);
                __builder.CloseElement();
                __builder.AddMarkupContent(87, "\r\n                                ");
                __builder.OpenElement(88, "td");
                __builder.AddAttribute(89, "class", "num ltr");
                __builder.AddContent(90, batch.BatchText);
                __builder.CloseElement();
                __builder.AddMarkupContent(91, "\r\n                                ");
                __builder.OpenElement(92, "td");
                __builder.AddAttribute(93, "class", "actions");
if (Vm.CanCorrect)
{
                // The clicked row's batch is passed as the command Parameter, so CorrectCommand
                // learns which batch to move. The new location itself sits in Vm.NewLocation, not
                // in the parameter.
                __builder.OpenComponent<AlsaNor.Ui.Components.Btn>(94);
                __builder.AddComponentParameter(95, "Text", "انقل");
                __builder.AddComponentParameter(96, "Class", "compact d-w100");
                __builder.AddComponentParameter(97, "Command", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Windows.Input.ICommand>((Vm.CorrectCommand)));
                __builder.AddComponentParameter(98, "Parameter", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Object?>((batch)));
                __builder.AddComponentParameter(99, "tabindex", "-1");
                __builder.CloseComponent();
}
                // The actions cell is closed even when CanCorrect is false and the cell is empty,
                // so every row keeps five cells to match the header.
                __builder.CloseElement();
                __builder.CloseElement();
}
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(100, "\r\n                ");
                __builder.OpenComponent<AlsaNor.Ui.Components.CareStateBlock>(101);
                // This empty state lies outside the table. When Vm.Batches.Count is 0, the header
                // row still shows above it.
                __builder.AddComponentParameter(102, "Visible", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Boolean>((Vm.Batches.Count == 0)));
                __builder.AddComponentParameter(103, "Title", "لا دفعات على هذا الرفّ");
                __builder.AddComponentParameter(104, "Detail", "اختر رفًّا من القائمة لترى ما عليه، أو «بلا موقع» لترى ما لم يُسجَّل له رفٌّ بعد.");
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();

        __builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Loading is started only after the first render has completed. Later renders do not
        // reload; reloading is left to the refresh button.
        if (firstRender)
        {
            // LoadCommand goes through the inherited Run helper with a null parameter, the same
            // command the refresh button is bound to.
            await Run(Vm.LoadCommand, null);
        }
    }
}
