/*
 * A Blazor dialog for finding an item by name and returning the chosen item's id. The user types a
 * query and presses the button or Enter. SearchAsync sends the trimmed text to the Search delegate
 * and turns the ranked hits into table rows, each showing why it matched. Clicking a row or using
 * the arrow keys sets _selected, and SelectAsync then asks the Shelves delegate for that item's
 * locations. Enter runs ChooseAsync when focus is inside the results and SearchAsync otherwise.
 * Handlers can set the one-shot flags _focusList and _scroll, which OnAfterRenderAsync consumes
 * through JS interop once the new markup exists.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using AlsaNor.Core.Search;
using AlsaNor.Data.Search;
using AlsaNor.Printing.Receipts;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Dialogs;

/// <summary>بحثٌ عن الصنف بالاسم مهما كُتب أو نُطق</summary>
public class ItemSearchDialog : ComponentBase
{
    /// <summary>
    /// Close receives the chosen item's id from ChooseAsync, and Cancel is called by the footer's
    /// cancel button.
    /// </summary>
    [Parameter] public DialogReference? Dialog { get; set; }
    /// <summary>
    /// Called only with a trimmed, non-empty query. The outcome's Items become rows in the order
    /// returned, and its Lasa verdict feeds the three notice lines.
    /// </summary>
    [Parameter, EditorRequired] public Func<string, Task<ItemSearchOutcome>>? Search { get; set; }
    /// <summary>
    /// Given an item id, returns its shelf labels, which SelectAsync joins with " · " into one
    /// line.
    /// </summary>
    [Parameter, EditorRequired] public Func<Guid, Task<IReadOnlyList<string>>>? Shelves { get; set; }

    [Inject] private IJSRuntime Js { get; set; } = null!;

    /// <summary>
    /// Captured reference to the scrollable results wrapper, used as the focus target after a
    /// search or an arrow key.
    /// </summary>
    private ElementReference _list;
    private string _query = string.Empty;
    private List<HitRow> _rows = [];
    /// <summary>
    /// -1 means no row is selected. Every search resets it, so a selection never points into an
    /// older result set.
    /// </summary>
    private int _selected = -1;
    private string? _status;
    /// <summary>
    /// Each of its three strings is rendered only when non-empty. A failed search resets it to
    /// Silent.
    /// </summary>
    private LasaVerdict _lasa = LasaVerdict.Silent;
    private string _shelf = string.Empty;
    /// <summary>
    /// _inList follows the focusin/focusout events on the results wrapper and decides what Enter
    /// does. _searched stays false until a search completes, which keeps the empty-result block
    /// hidden before the first search.
    /// </summary>
    private bool _isSearching, _searched, _inList;
    /// <summary>
    /// These flags are set by handlers and cleared by OnAfterRenderAsync, because focusing or
    /// scrolling needs the element already in the DOM.
    /// </summary>
    private bool _focusList, _scroll;
    /// <summary>
    /// Incremented by every selection so that a late shelf reply for an earlier row can be
    /// recognised and dropped.
    /// </summary>
    private int _shelfAsk;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DialogFrame>(0);
        builder.AddComponentParameter(1, "Dialog", Dialog);
        builder.AddComponentParameter(2, "Title", "بحث عن صنف بالاسم");
        builder.AddComponentParameter(3, "Size", "wide");
        builder.AddComponentParameter(4, "OnEnter", new Func<Task<bool>>(EnterAsync));
        builder.AddComponentParameter(5, "OnKey", new Func<string, Task<bool>>(KeyAsync));
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)BuildBody);
        builder.AddComponentParameter(7, "Footer", (RenderFragment)BuildFooter);
        builder.CloseComponent();
    }

    private void BuildBody(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row");
        builder.AddMarkupContent(2, "<span class=\"bold\">الاسم</span> ");
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "class", "sa-search-box");
        builder.AddAttribute(5, "autocomplete", "off");
        builder.AddAttribute(6, "autofocus");
        builder.AddAttribute(7, "value", _query);
        // Typing only updates _query. No search runs until the button is clicked or Enter is
        // pressed.
        builder.AddAttribute(8, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _query = e.Value?.ToString() ?? string.Empty; }));
        builder.CloseElement();
        builder.AddMarkupContent(9, " ");
        builder.OpenComponent<Btn>(10);
        builder.AddComponentParameter(11, "Kind", "primary");
        builder.AddComponentParameter(12, "Text", "ابحث");
        builder.AddComponentParameter(13, "Class", "sa-dialog-btn");
        builder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create(this, SearchAsync));
        // Disabled while a search is in flight. SearchAsync also guards against re-entry for Enter
        // presses.
        builder.AddComponentParameter(15, "Disabled", _isSearching);
        builder.CloseComponent();
        builder.CloseElement();

        if (_lasa.Ambiguity.Length > 0)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "sa-lasa");
            builder.AddAttribute(18, "role", "alert");
            builder.AddContent(19, _lasa.Ambiguity);
            builder.CloseElement();
        }

        if (_lasa.DidYouMean.Length > 0)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "sa-info");
            builder.AddContent(22, _lasa.DidYouMean);
            builder.CloseElement();
        }

        if (_lasa.SoundAlike.Length > 0)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "muted");
            builder.AddContent(25, _lasa.SoundAlike);
            builder.CloseElement();
        }

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "table-wrap sa-results");
        builder.AddAttribute(28, "tabindex", "0");
        // focusin and focusout bubble, so focus anywhere inside the wrapper counts. Moving focus
        // between two inner elements fires out then in, which leaves _inList true.
        builder.AddAttribute(29, "onfocusin", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _inList = true; }));
        builder.AddAttribute(30, "onfocusout", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _inList = false; }));
        builder.AddElementReferenceCapture(31, value => { _list = value; });
        builder.OpenElement(32, "table");
        builder.AddAttribute(33, "class", "care-table");
        builder.AddMarkupContent(34, "<thead><tr><th style=\"width:290px\">الصنف</th> <th style=\"width:110px\">الرمز</th> <th style=\"width:140px\">العبوة</th> <th>لماذا ظهر</th></tr></thead> ");
        builder.OpenElement(35, "tbody");

        for (var i = 0; i < _rows.Count; i++)
        {
            // The loop variable is copied so that each row's click closure captures its own index.
            var index = i;
            var row = _rows[i];

            builder.OpenElement(36, "tr");
            // This id matches the selector that OnAfterRenderAsync passes to the scroll call.
            builder.AddAttribute(37, "id", "sa-hit-" + index);
            builder.AddAttribute(38, "class", "clickable " + (index == _selected ? "selected" : null));
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(index)));
            // A double-click first delivers the clicks that select this row, so ChooseAsync closes
            // with this row's id.
            builder.AddAttribute(40, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, ChooseAsync));
            // Keyed by the HitRow instance. Each search creates new instances, so a new result set
            // replaces every row.
            builder.SetKey(row);
            builder.OpenElement(41, "td");
            builder.AddContent(42, row.NameAr);
            builder.CloseElement();
            builder.OpenElement(43, "td");
            builder.AddContent(44, row.SkuText);
            builder.CloseElement();
            builder.OpenElement(45, "td");
            builder.AddContent(46, row.PackAr);
            builder.CloseElement();
            builder.OpenElement(47, "td");
            builder.AddContent(48, row.WhyAr);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(49, " ");
        builder.OpenComponent<CareStateBlock>(50);
        // Shown only after a search has run and left no rows.
        builder.AddComponentParameter(51, "Visible", _searched && _rows.Count == 0);
        builder.AddComponentParameter(52, "Title", "لا صنفَ بهذا الاسم ولا بنطقه");
        builder.AddComponentParameter(53, "Detail", "مرَّ البحثُ على الاسمِ بالضبط وبدايتِه ومحتواه والخطأِ الإملائيّ والنطق. لا شيءَ من ذلك طابَق.");
        builder.CloseComponent();
        builder.CloseElement();

        if (_shelf.Length > 0)
        {
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "muted");
            builder.AddContent(56, _shelf);
            builder.CloseElement();
        }

        if (_status != null)
        {
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "danger-text");
            builder.AddContent(59, _status);
            builder.CloseElement();
        }
    }

    private void BuildFooter(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Btn>(0);
        builder.AddComponentParameter(1, "Text", "أضف للسلة");
        builder.AddComponentParameter(2, "Class", "sa-dialog-btn");
        builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create(this, ChooseAsync));
        builder.CloseComponent();
        builder.AddMarkupContent(4, " ");
        builder.OpenComponent<Btn>(5);
        builder.AddComponentParameter(6, "Text", "إلغاء");
        builder.AddComponentParameter(7, "Class", "sa-dialog-btn");
        // Cancels without a value. Unlike ChooseAsync, it needs no selection.
        builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create(this, () => { Dialog!.Cancel(); }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Each flag is cleared before its awaited JS call, so a render during that call does not
    /// repeat the action. A disconnected circuit is ignored.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            if (_focusList)
            {
                _focusList = false;
                await Js.InvokeVoidAsync("trio.focus", _list);
            }

            // The scroll is skipped when nothing is selected, and the flag then stays set.
            if (_scroll && _selected >= 0)
            {
                _scroll = false;
                await Js.InvokeVoidAsync("trio.scrollIntoView", "#sa-hit-" + _selected);
            }
        }
        catch (JSDisconnectedException)
        {
        }
    }

    /// <summary>
    /// Returns true on both paths, including when ChooseAsync only shows the "choose an item"
    /// message.
    /// </summary>
    private async Task<bool> EnterAsync()
    {
        if (_inList)
        {
            await ChooseAsync();
        }
        else
        {
            await SearchAsync();
        }

        return true;
    }

    private async Task<bool> KeyAsync(string chord)
    {
        // Only the up and down arrows are handled. For example, with 5 rows and row 4 selected,
        // ArrowDown clamps 5 to 4. With nothing selected (-1), either arrow picks row 0.
        var step = chord == "ArrowDown" ? 1 : chord == "ArrowUp" ? -1 : 0;
        if (step == 0 || _rows.Count == 0)
        {
            return false;
        }

        var next = _selected < 0 ? 0 : Math.Clamp(_selected + step, 0, _rows.Count - 1);
        // Focus is pulled into the list only when it is elsewhere, so that a following Enter
        // chooses instead of searching again.
        _focusList = !_inList;
        _scroll = true;
        await SelectAsync(next);
        return true;
    }

    private async Task SearchAsync()
    {
        if (_isSearching)
        {
            return;
        }

        var query = _query.Trim();
        if (query.Length == 0)
        {
            Say("اكتب اسم الصنف أوّلًا.");
            return;
        }

        _isSearching = true;
        // Renders immediately so the button shows as disabled while the await is pending.
        StateHasChanged();

        try
        {
            var outcome = await Search!(query);
            // The new rows replace the old ones, and the previous selection and shelf line are
            // cleared together with them.
            _rows = outcome.Items.Select(ranked => new HitRow(ranked)).ToList();
            _selected = -1;
            _shelf = string.Empty;
            _lasa = outcome.Lasa;
            _searched = true;

            // An empty result sets the status and returns early. The finally block still clears
            // _isSearching and re-renders.
            if (_rows.Count == 0)
            {
                Say("لا يوجد صنف بهذا الاسم.");
                return;
            }

            _status = null;
            // Moves keyboard focus to the results, so arrow keys and Enter act on the list next.
            _focusList = true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _rows = [];
            _selected = -1;
            _shelf = string.Empty;
            _lasa = LasaVerdict.Silent;
            Say("تعذّر البحث. حاول مرّة أخرى.");
        }
        finally
        {
            _isSearching = false;
            StateHasChanged();
        }
    }

    private async Task SelectAsync(int index)
    {
        // The selection is shown and the old shelf line cleared before the await, so a slow
        // Shelves call never leaves a stale location on screen.
        _selected = index;
        _shelf = string.Empty;
        StateHasChanged();

        // Example: clicking row 1 sets ask to 1, then clicking row 2 sets it to 2. When row 1's
        // reply arrives, 1 != 2 and it is discarded.
        var ask = ++_shelfAsk;

        try
        {
            // The index comes from a rendered row or from a value clamped to the row range.
            var shelves = await Shelves!(_rows[index].ItemId);
            if (ask != _shelfAsk)
            {
                return;
            }

            _shelf = shelves.Count == 0
                ? "لا موقع مسجَّل لهذا الصنف."
                : "الموقع: " + string.Join(" · ", shelves);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _shelf = string.Empty;
        }

        StateHasChanged();
    }

    private Task ChooseAsync()
    {
        // The upper bound also covers a selection left over after the rows changed.
        if (_selected < 0 || _selected >= _rows.Count)
        {
            Say("اختر صنفًا من القائمة.");
            StateHasChanged();
            return Task.CompletedTask;
        }

        Dialog!.Close(_rows[_selected].ItemId);
        return Task.CompletedTask;
    }

    private void Say(string messageAr)
    {
        _status = messageAr;
    }

    /// <summary>
    /// Wraps one ranked hit. Each property reads through to the card on every access.
    /// </summary>
    private sealed class HitRow(RankedItem ranked)
    {
        public Guid ItemId => ranked.Card.ItemId;

        public string NameAr => ranked.Card.NameAr;

        public string SkuText => ranked.Card.Sku;

        /// <summary>
        /// Built with the invariant culture as pack label, units per pack, then base label. For
        /// example, UnitsPerPack 20 gives "&lt;pack&gt; 20 &lt;base&gt;".
        /// </summary>
        public string PackAr => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{ArabicUnitLabels.Pack(ranked.Card.BaseUnitCode)} {ranked.Card.UnitsPerPack} {ArabicUnitLabels.Base(ranked.Card.BaseUnitCode)}");

        /// <summary>
        /// A layer not listed here yields an empty reason cell.
        /// </summary>
        public string WhyAr => ranked.Layer switch
        {
            SearchLayer.Exact => "الاسم بالضبط",
            SearchLayer.StartsWith => "بداية الاسم",
            SearchLayer.Contains => "يحتوي الاسم",
            SearchLayer.Fuzzy => "خطأ إملائيّ قريب",
            SearchLayer.Phonetic => "بالنطق لا بالحروف",
            _ => string.Empty
        };
    }
}
