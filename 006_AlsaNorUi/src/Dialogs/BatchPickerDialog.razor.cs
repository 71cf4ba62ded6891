/*
 * Renders a wide dialog listing an item's batches by earliest expiry, lets the user select one by
 * click, double-click or arrow keys, and closes with that batch's id and a typed reason.
 * OnInitialized builds the PickRow list once from Batches and BusinessDate, and rendering,
 * selection and the confirm all work through positions in that list held in _selected. ChooseAsync
 * is reached from the OnEnter handler, the footer button and a double-click, and every failed
 * check goes through Refuse, which sets the footer message and re-renders. Arrow-key moves set a
 * flag that OnAfterRenderAsync consumes to scroll the selected row into view after the next
 * render.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using AlsaNor.Core.Time;
using AlsaNor.Data.Inventory;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Dialogs;

/// <summary>The manual batch picker: every batch of the item with its on-hand at this
/// branch, earliest expiry first. An expired row is DISABLED — FEFO is not overridden
/// here; the refusal is stated, and the system serves the earliest not-expired batch on
/// the confirm.</summary>
public class BatchPickerDialog : ComponentBase
{
    /// <summary>Stated when an expired batch is asked for.</summary>
    public const string ExpiredRefusalAr = "هذه الدفعة منتهية ولا تُصرف. اخترْ غيرها أو أغلق "
        + "النافذة ليتولّى النظام الصرف.";

    /// <summary>Stated when the reason is missing.</summary>
    public const string ReasonRequiredAr = "اكتب سببَ اختيار هذه الدفعة.";

    /// <summary>Stated when the item holds no batch at this branch.</summary>
    public const string EmptyListAr = "لا دفعات مسجَّلة لهذا الصنف في هذا الفرع.";

    /// <summary>
    /// The host dialog handle: ChooseAsync closes it with a (batch id, reason) tuple and the cancel
    /// button calls its Cancel.
    /// </summary>
    [Parameter] public DialogReference Dialog { get; set; } = null!;

    /// <summary>The item's Arabic name, for the title.</summary>
    [Parameter] public string ItemNameAr { get; set; } = string.Empty;

    /// <summary>Every batch with its on-hand at this branch (may include at-zero rows).</summary>
    [Parameter] public IReadOnlyList<CorrectableBatch> Batches { get; set; }
        = System.Array.Empty<CorrectableBatch>();

    /// <summary>The business date as <c>yyyy-MM-dd</c> — the expiry test uses THIS, not a clock.</summary>
    [Parameter] public string BusinessDate { get; set; } = string.Empty;

    /// <summary>
    /// Used only after render, to focus the list and scroll the selected row; a lost connection
    /// during those calls is swallowed.
    /// </summary>
    [Inject] private IJSRuntime Js { get; set; } = null!;

    private ElementReference _list;
    /// <summary>
    /// Sorted rows built once in OnInitialized; _selected and the sa-batch-{index} element ids both
    /// refer to positions in this list.
    /// </summary>
    private List<PickRow> _rows = new();
    /// <summary>
    /// -1 means no row is selected; the first arrow key moves it to 0.
    /// </summary>
    private int _selected = -1;
    private string _reason = string.Empty;
    /// <summary>
    /// Null hides the footer message; once set it stays shown until another refusal replaces it.
    /// </summary>
    private string? _refusal;
    /// <summary>
    /// Set by KeyAsync and reset by OnAfterRenderAsync, so only keyboard moves scroll the list.
    /// </summary>
    private bool _scroll;

    /// <summary>
    /// Sequence numbers are fixed per source position so the renderer can diff; body content uses 8
    /// to 52 inside its own fragment and the footer starts at 53.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DialogFrame>(0);
        builder.AddComponentParameter(1, "Dialog", Dialog);
        builder.AddComponentParameter(2, "Title", "اختيار الدفعة يدويًا");
        builder.AddComponentParameter(3, "Size", "wide");
        // Both handlers are plain delegates rather than EventCallbacks, so they call
        // StateHasChanged themselves; KeyAsync returns false for keys other than the two arrows or
        // when the list is empty, and ChooseAsync always returns true.
        builder.AddComponentParameter(4, "OnEnter", new Func<Task<bool>>(ChooseAsync));
        builder.AddComponentParameter(5, "OnKey", new Func<string, Task<bool>>(KeyAsync));
        // The frame is asked not to focus its first control; OnAfterRenderAsync focuses the batch
        // list instead.
        builder.AddComponentParameter(6, "FocusFirst", false);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)BuildBody);
        builder.AddAttribute(53, "Footer", (RenderFragment)BuildFooter);
        builder.CloseComponent();
    }

    private void BuildBody(RenderTreeBuilder body)
    {
        body.OpenElement(8, "div");
        body.AddAttribute(9, "class", "bold");
        body.AddContent(10, ItemNameAr);
        body.CloseElement();
        body.AddMarkupContent(11, "\r\n        ");
        body.AddMarkupContent(12, "<div class=\"muted\">الصرف يتبع الأقربَ انتهاءً. اختر دفعةً هنا فقط حين تكون الكرتونة التي بيدك غيرَها — والدفعات المنتهية معروضةٌ للعلم ولا تُصرف.</div>\r\n        ");

        body.OpenElement(13, "div");
        body.AddAttribute(14, "class", "table-wrap sa-batch-list");
        body.AddAttribute(15, "tabindex", "0");
        // The captured reference is what OnAfterRenderAsync passes to trio.focus on the first
        // render.
        body.AddElementReferenceCapture(16, element => _list = element);

        body.OpenElement(17, "table");
        body.AddAttribute(18, "class", "care-table");
        body.AddMarkupContent(19, "<thead><tr><th style=\"width:170px\">الدفعة</th>\r\n                        <th style=\"width:150px\">الصلاحية</th>\r\n                        <th style=\"width:160px\">الرصيد (وحدات)</th>\r\n                        <th>الحالة</th></tr></thead>\r\n                ");
        body.OpenElement(20, "tbody");
        for (var index = 0; index < _rows.Count; index++)
        {
            BuildRow(body, index, _rows[index]);
        }

        body.CloseElement();
        body.CloseElement();

        body.AddMarkupContent(42, "\r\n            ");
        body.OpenComponent<CareStateBlock>(43);
        // The empty-state block shows only when there are no rows; the table is still rendered
        // with an empty body.
        body.AddComponentParameter(44, "Visible", _rows.Count == 0);
        body.AddComponentParameter(45, "Title", "لا دفعةَ لهذا الصنف في المخزون");
        body.AddComponentParameter(46, "Detail", "لا رصيدَ تحت أيّ دفعة. تظهر الدفعةُ هنا حين تُستلَم من المورّد بصلاحيّتها.");
        body.CloseComponent();
        body.CloseElement();

        body.AddMarkupContent(47, "\r\n        ");
        body.AddMarkupContent(48, "<div class=\"sa-field-head\">سبب اختيار هذه الدفعة (إلزامي)</div>\r\n        ");
        body.OpenElement(49, "input");
        body.AddAttribute(50, "autocomplete", "off");
        body.AddAttribute(51, "value", _reason);
        // Updates _reason on every keystroke, so ChooseAsync always reads the current text.
        body.AddAttribute(52, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(
            this, e => _reason = e.Value?.ToString() ?? string.Empty));
        body.CloseElement();
    }

    private void BuildRow(RenderTreeBuilder body, int index, PickRow row)
    {
        body.OpenElement(21, "tr");
        body.AddAttribute(22, "id", $"sa-batch-{index}");
        // Arrow keys can land on an expired row, so it can carry both sa-row-disabled and
        // selected; ChooseAsync then refuses it. An unselected row appends null, leaving only a
        // trailing space.
        body.AddAttribute(23, "class",
            (row.IsExpired ? "sa-row-disabled" : "clickable") + " " + (index == _selected ? "selected" : null));
        body.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(index)));
        // On an expired row the refusal is shown directly; otherwise ChooseAsync uses _selected,
        // which the click preceding the double-click has already set through Select.
        body.AddAttribute(25, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(
            this, () => row.IsExpired ? Refuse(ExpiredRefusalAr) : ChooseAsync()));
        // Keyed by batch id so row elements keep their identity across renders; the key must be
        // unique among the rows.
        body.SetKey(row.Batch.ItemBatchId);

        body.OpenElement(26, "td");
        body.AddAttribute(27, "class", "ltr");
        body.AddContent(28, row.Batch.BatchNo);
        body.CloseElement();
        body.AddMarkupContent(29, "\r\n                            ");

        body.OpenElement(30, "td");
        body.AddAttribute(31, "class", "ltr");
        body.AddContent(32, row.Batch.ExpiryDate);
        body.CloseElement();
        body.AddMarkupContent(33, "\r\n                            ");

        body.OpenElement(34, "td");
        body.AddAttribute(35, "class", "num ltr");
        body.AddContent(36, row.OnHandText);
        body.CloseElement();
        body.AddMarkupContent(37, "\r\n                            ");

        body.OpenElement(38, "td");
        body.OpenComponent<CareBadge>(39);
        body.AddComponentParameter(40, "Text", row.StateAr);
        body.AddComponentParameter(41, "Tone", row.StateTone);
        body.CloseComponent();
        body.CloseElement();

        body.CloseElement();
    }

    private void BuildFooter(RenderTreeBuilder footer)
    {
        footer.OpenComponent<Btn>(54);
        footer.AddComponentParameter(55, "Kind", "primary");
        footer.AddComponentParameter(56, "Text", "ثبّت الدفعة");
        footer.AddComponentParameter(57, "OnClick", EventCallback.Factory.Create(this, new Func<Task>(ChooseAsync)));
        footer.CloseComponent();
        footer.AddMarkupContent(58, "\r\n        ");

        footer.OpenComponent<Btn>(59);
        footer.AddComponentParameter(60, "Text", "إلغاء");
        footer.AddComponentParameter(61, "OnClick", EventCallback.Factory.Create(this, new Action(() => Dialog.Cancel())));
        footer.CloseComponent();

        if (_refusal != null)
        {
            footer.OpenElement(62, "span");
            footer.AddAttribute(63, "class", "danger-text sa-foot-note");
            footer.AddContent(64, _refusal);
            footer.CloseElement();
        }
    }

    /// <summary>
    /// Ordinal comparison orders expiry strings chronologically when they share a fixed-width
    /// year-month-day form; equal expiries fall back to batch number.
    /// </summary>
    protected override void OnInitialized()
    {
        _rows = Batches.Select(batch => new PickRow(batch, BusinessDate))
            .OrderBy(row => row.Batch.ExpiryDate, System.StringComparer.Ordinal)
            .ThenBy(row => row.Batch.BatchNo, System.StringComparer.Ordinal)
            .ToList();
        // An empty input shows the empty-list message in the footer at once, before any action.
        if (Batches.Count == 0)
        {
            _refusal = EmptyListAr;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            // Only the first render moves focus, so later renders leave the user's focus alone.
            if (firstRender)
            {
                await Js.InvokeVoidAsync("trio.focus", _list);
            }

            if (_scroll && _selected >= 0)
            {
                // The flag is cleared before the await so a render triggered meanwhile does not
                // scroll a second time.
                _scroll = false;
                await Js.InvokeVoidAsync("trio.scrollIntoView", $"#sa-batch-{_selected}");
            }
        }
        catch (JSDisconnectedException)
        {
            // The connection is gone; there is nothing left to focus or scroll.
        }
    }

    private void Select(int index)
    {
        // Clicks on expired rows leave the selection unchanged.
        if (_rows[index].IsExpired)
        {
            return; // Disabled — a disabled control takes no pointer.
        }

        _selected = index;
    }

    private Task<bool> KeyAsync(string chord)
    {
        var step = chord switch
        {
            "ArrowDown" => 1,
            "ArrowUp" => -1,
            _ => 0
        };
        if (step == 0 || _rows.Count == 0)
        {
            return Task.FromResult(false);
        }

        // With three rows: nothing selected plus ArrowUp gives 0; index 2 plus ArrowDown clamps 3
        // back to 2; index 0 plus ArrowUp clamps -1 to 0.
        _selected = _selected < 0
            ? 0
            : System.Math.Clamp(_selected + step, 0, _rows.Count - 1);
        _scroll = true;
        StateHasChanged();
        return Task.FromResult(true);
    }

    private Task<bool> ChooseAsync()
    {
        // Covers nothing selected and a stale index past the end of the list.
        if (_selected < 0 || _selected >= _rows.Count)
        {
            return Refuse("اختر دفعةً من القائمة.");
        }

        var row = _rows[_selected];
        // A zero-on-hand batch is refused too, with its own message, while an expired one gets the
        // standard expired refusal.
        if (!row.IsPickable)
        {
            return Refuse(row.IsExpired ? ExpiredRefusalAr : "لا رصيد في هذه الدفعة.");
        }

        // Whitespace-only text counts as missing, and the trimmed text is what the caller
        // receives.
        var reason = _reason.Trim();
        if (reason.Length == 0)
        {
            return Refuse(ReasonRequiredAr);
        }

        // The caller gets the batch id together with the stated reason.
        Dialog.Close((row.Batch.ItemBatchId, reason));
        return Task.FromResult(true);
    }

    /// <summary>
    /// Returns true so the key or Enter counts as handled even though the dialog stays open.
    /// </summary>
    private Task<bool> Refuse(string messageAr)
    {
        _refusal = messageAr;
        StateHasChanged();
        return Task.FromResult(true);
    }

    /// <summary>One Arabic row over a batch + its on-hand + its expiry state.</summary>
    private sealed record PickRow(CorrectableBatch Batch, string Today)
    {
        public long OnHandBase => Batch.QtyOnHandBase;

        /// <summary>
        /// Invariant N0 groups thousands with commas and no decimals: 1234567 becomes "1,234,567".
        /// </summary>
        public string OnHandText => OnHandBase.ToString("N0", CultureInfo.InvariantCulture);

        /// <summary>True when the batch is expired on the business date — FEFO refuses it;
        /// the dialog states the refusal instead of offering a pick it cannot keep.</summary>
        public bool IsExpired => BusinessCalendar.IsExpiredOn(Batch.ExpiryDate, Today);

        /// <summary>
        /// Expiry is checked first, so an expired batch with stock still reads as expired; a live
        /// batch with 0 on hand reads as no stock.
        /// </summary>
        public string StateAr => IsExpired ? "منتهية — لا تُصرف" : OnHandBase > 0 ? "متاحة" : "لا رصيد";

        public Desktop.Controls.BadgeTone StateTone =>
            IsExpired ? Desktop.Controls.BadgeTone.Danger
            : OnHandBase > 0 ? Desktop.Controls.BadgeTone.Ok
            : Desktop.Controls.BadgeTone.Neutral;

        /// <summary>
        /// The same test ChooseAsync applies: not expired and above zero on hand.
        /// </summary>
        public bool IsPickable => !IsExpired && OnHandBase > 0;
    }
}
