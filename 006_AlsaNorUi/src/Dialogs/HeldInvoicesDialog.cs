/*
 * Shows the held invoices as a list inside a DialogFrame and closes the dialog with the DraftId of
 * the chosen row. One index, _selected, is shared by three paths: mouse clicks (Select), arrow
 * keys (KeyAsync), and the confirm routes (Enter, double click and the primary button). All
 * confirm routes lead to ChooseAsync. KeyAsync also raises _scroll, which OnAfterRenderAsync
 * consumes after the next render to bring the new row into view. The list element captured during
 * rendering is focused once, on the first render.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Dialogs;

/// <summary>
/// الفواتيرُ المعلَّقة — يُختار منها صفٌّ بالأسهم أو بالفأرة ليُسترجَع.
/// </summary>
public class HeldInvoicesDialog : ComponentBase
{
    [Parameter] public DialogReference Dialog { get; set; } = null!;
    [Parameter] public IReadOnlyList<HeldInvoiceRow> Rows { get; set; } = System.Array.Empty<HeldInvoiceRow>();
    [Inject] private IJSRuntime Js { get; set; } = null!;

    private ElementReference _list;
    /// <summary>
    /// A value of -1 means no row is chosen. The value is only an index into Rows, so ChooseAsync
    /// checks it against Rows.Count before using it.
    /// </summary>
    private int _selected = -1;
    private string? _error;
    /// <summary>
    /// Only arrow-key moves set this, so a mouse click never scrolls. It is cleared as soon as one
    /// scroll has been requested.
    /// </summary>
    private bool _scroll;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DialogFrame>(0);
        builder.AddComponentParameter(1, "Dialog", Dialog);
        builder.AddComponentParameter(2, "Title", "الفواتير المعلَّقة");
        builder.AddComponentParameter(3, "OnEnter", (Func<Task<bool>>)ChooseAsync);
        builder.AddComponentParameter(4, "OnKey", (Func<string, Task<bool>>)KeyAsync);
        builder.AddComponentParameter(5, "FocusFirst", false);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)RenderBody);
        // Sequence numbers are fixed literals per call site, as Blazor's diffing expects. They run
        // as one series across BuildRenderTree, RenderBody and RenderFooter.
        builder.AddAttribute(41, "Footer", (RenderFragment)RenderFooter);
        builder.CloseComponent();
    }

    private void RenderBody(RenderTreeBuilder body)
    {
        body.AddMarkupContent(7, "<div>اختر الفاتورة التي تريد استرجاعها.</div>\n");
        body.OpenElement(8, "div");
        body.AddAttribute(9, "class", "sa-list");
        body.AddAttribute(10, "tabindex", "0");
        body.AddAttribute(11, "role", "listbox");
        body.AddAttribute(12, "aria-label", "الفواتير المعلَّقة");
        // OnAfterRenderAsync hands this reference to trio.focus, so it only holds an element once
        // the first render has happened.
        body.AddElementReferenceCapture(13, reference => _list = reference);

        for (int i = 0; i < Rows.Count; i++)
        {
            // The loop variable i is shared across iterations, so the click lambda needs its own
            // copy. Without it, every row's click would select Rows.Count.
            int index = i;
            HeldInvoiceRow row = Rows[i];
            body.OpenElement(14, "div");
            // OnAfterRenderAsync scrolls to this id, so both places must build it with the same
            // "sa-held-" prefix and index.
            body.AddAttribute(15, "id", "sa-held-" + index);
            body.AddAttribute(16, "role", "option");
            body.AddAttribute(17, "aria-selected", index == _selected);
            body.AddAttribute(18, "class", "sa-list-item row " + (index == _selected ? "selected" : null));
            body.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(index)));
            // A browser fires click before dblclick, so Select has already stored this row's index
            // by the time ChooseAsync runs.
            body.AddAttribute(20, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, (Func<Task>)ChooseAsync));
            // Keying by DraftId lets the diff match rows by invoice rather than by position.
            // Blazor requires sibling keys to be unique, so two rows must not share a DraftId.
            body.SetKey(row.DraftId);

            body.OpenElement(21, "div");
            body.AddAttribute(22, "class", "grow");
            body.OpenElement(23, "div");
            body.AddAttribute(24, "class", "bold");
            body.AddContent(25, row.LabelAr);
            body.CloseElement();
            body.AddMarkupContent(26, "\n");
            body.OpenElement(27, "div");
            body.AddAttribute(28, "class", "muted small");
            body.AddContent(29, row.SubtitleAr);
            body.CloseElement();
            body.CloseElement();

            body.AddMarkupContent(30, "\n");
            body.OpenElement(31, "div");
            body.AddAttribute(32, "class", "muted small");
            body.AddContent(33, row.OwnerAr);
            body.CloseElement();
            body.CloseElement();
        }

        body.OpenComponent<CareStateBlock>(34);
        // The empty-state block is always rendered but is only visible when there are no rows.
        body.AddComponentParameter(35, "Visible", Rows.Count == 0);
        body.AddComponentParameter(36, "Title", "لا فاتورةَ معلّقة");
        body.AddComponentParameter(37, "Detail", "التعليقُ يحفظ السلّة كما هي ليخدم الزبونَ الذي خلفَه. تُستعاد من هنا متى شئت.");
        body.CloseComponent();
        body.CloseElement();

        if (_error != null)
        {
            body.OpenElement(38, "div");
            body.AddAttribute(39, "class", "danger-text");
            body.AddContent(40, _error);
            body.CloseElement();
        }
    }

    private void RenderFooter(RenderTreeBuilder footer)
    {
        footer.OpenComponent<Btn>(42);
        footer.AddComponentParameter(43, "Kind", "primary");
        footer.AddComponentParameter(44, "Text", "استرجاع");
        footer.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create(this, (Func<Task>)ChooseAsync));
        footer.CloseComponent();
        footer.AddMarkupContent(46, "\n");
        footer.OpenComponent<Btn>(47);
        footer.AddComponentParameter(48, "Text", "إلغاء");
        footer.AddComponentParameter(49, "OnClick", EventCallback.Factory.Create(this, () => { Dialog.Cancel(); }));
        footer.CloseComponent();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Once the JS runtime has disconnected, the calls throw JSDisconnectedException, which is
        // swallowed here so that rendering does not fail.
        try
        {
            if (firstRender) await Js.InvokeVoidAsync("trio.focus", _list);
            // Clearing the flag before the await makes each key press request at most one scroll.
            if (_scroll && _selected >= 0)
            {
                _scroll = false;
                await Js.InvokeVoidAsync("trio.scrollIntoView", "#sa-held-" + _selected);
            }
        }
        catch (JSDisconnectedException) { }
    }

    private void Select(int index) { _selected = index; _error = null; }

    private Task<bool> KeyAsync(string chord)
    {
        int step = chord switch { "ArrowDown" => 1, "ArrowUp" => -1, _ => 0 };
        if (step == 0 || Rows.Count == 0) return Task.FromResult(false);
        // Example: from -1, either arrow selects row 0. With 3 rows and _selected at 2, ArrowDown
        // clamps 3 back to 2, and ArrowUp from 0 stays at 0.
        _selected = _selected < 0 ? 0 : System.Math.Clamp(_selected + step, 0, Rows.Count - 1);
        _scroll = true;
        StateHasChanged();
        return Task.FromResult(true);
    }

    private Task<bool> ChooseAsync()
    {
        // This also covers a stored index that no longer fits because Rows shrank. In both cases
        // the dialog stays open and shows the message.
        if (_selected < 0 || _selected >= Rows.Count)
        {
            _error = "اختر فاتورة من القائمة.";
            StateHasChanged();
            return Task.FromResult(true);
        }
        Dialog.Close(Rows[_selected].DraftId);
        return Task.FromResult(true);
    }
}
