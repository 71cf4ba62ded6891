using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Screens;

/// <summary>
/// The stock lookup screen. Figure tiles show how many items there are, how
/// many are running low, how many are out, and the stock value at cost. The
/// search box filters the lines by name or shelf, in Arabic or English. The
/// chips switch between all items, items with batches, low items and items
/// that are out. Each table header sorts the lines locally. Clicking a row
/// selects it. The lines load once, on first render.
/// </summary>
public class StockLookupView : VmView<StockLookupViewModel>
{
    /// <summary>Sortable-headers: store keys, not Arabic, so a rename does not orphan a click.</summary>
    private static readonly (string Key, string Label, string Class)[] Columns =
    {
      ("name", "الصنف", null), // carries the Latin second name beneath
      ("form", "الشكل", "sl-w90"),
      ("onhand", "المخزون", "sl-w90"),
      ("batches", "دفعات", "sl-w80"),
      ("expiry", "أقرب نفاد", "sl-w110"),
      ("price", "سعر العلبة", "sl-w120"),
      ("value", "قيمة الرفّ (كلفة)", "sl-w150"),
      ("location", "الموقع", "sl-w90")
    }

    ;

    /// <summary>
    /// The selected line is held by this view only and is not passed to the view model.
    /// </summary>
    private StockLookupLine _selected;

    // Each header sorts locally. A null `_sortKey` leaves the loaded order.
    // The lines are sorted at render time, so a search and a sort compose.
    private string _sortKey;
    private bool _sortDesc;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals, not computed, so the renderer can match elements
        // between renders. Rows and headers repeat the same numbers on each pass of their loop.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sl");

        // Head: the figure tiles and the screen title.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "sl-head");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "sl-tiles");
        Tile(builder, 6, "sl-tile", "أصناف", "sl-fig num", Vm.ItemCountText);
        Tile(builder, 7, "sl-tile warn", "قارب النفاد", "sl-fig num warn-text", Vm.LowCountText);
        Tile(builder, 8, "sl-tile danger", "نفد", "sl-fig num danger-text", Vm.OutCountText);
        Tile(builder, 9, "sl-tile wide", "قيمة المخزون (كلفة)", "sl-fig num sl-heading", Vm.StockValueText);
        builder.CloseElement();
        builder.AddMarkupContent(10, "<span class=\"grow\"></span>");
        builder.AddMarkupContent(11, "<div class=\"h-screen\">المخزون</div>");
        builder.CloseElement();

        // Search box and refresh.
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "row sl-search");
        builder.OpenElement(22, "input");
        builder.AddAttribute(23, "class", "grow");
        builder.AddAttribute(24, "placeholder", "ابحث بالاسم أو الرفّ — بالعربيّة أو بالإنجليزيّة");
        builder.AddAttribute(25, "value", Vm.SearchText);
        builder.AddAttribute(26, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            // A null input value is stored as an empty string, so the search text is never null.
            Vm.SearchText = e.Value?.ToString() ?? string.Empty;
        }));
        builder.CloseElement();
        builder.OpenComponent<Btn>(27);
        builder.AddComponentParameter(28, "Text", "تحديث");
        builder.AddComponentParameter(29, "Command", Vm.LoadCommand);
        builder.AddComponentParameter(30, "Class", "sl-refresh");
        builder.CloseComponent();
        builder.CloseElement();

        // Filter chips and the error banner.
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "row wrap sl-chips");
        Chip(builder, 42, StockFilter.All, null, "الكلّ", Vm.ItemCountText, () => Run(Vm.ShowAllCommand));
        Chip(builder, 43, StockFilter.WithBatches, null, "له دفعات", Vm.WithBatchesCountText, () => Run(Vm.ShowWithBatchesCommand));
        Chip(builder, 44, StockFilter.Low, "warn", "قارب النفاد", Vm.LowCountText, () => Run(Vm.ShowLowCommand));
        Chip(builder, 45, StockFilter.Out, "danger", "نفد", Vm.OutCountText, () => Run(Vm.ShowOutCommand));
        builder.OpenComponent<CareBanner>(46);
        builder.AddComponentParameter(47, "Text", Vm.ErrorMessageAr);
        builder.AddComponentParameter(48, "Class", "sl-banner");
        builder.CloseComponent();
        builder.CloseElement();

        // The table.
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "table-wrap sl-table");
        builder.OpenElement(62, "table");
        builder.AddAttribute(63, "class", "care-table");

        builder.OpenElement(64, "thead");
        builder.OpenElement(65, "tr");
        foreach (var (key, label, cssClass) in Columns)
        {
            builder.OpenElement(66, "th");
            // The name column has a null class, which gives "sortable " with a trailing space.
            builder.AddAttribute(67, "class", "sortable " + cssClass);
            // Blazor leaves out an attribute whose value is null, so only the name header gets the
            // minimum width.
            builder.AddAttribute(68, "style", key == "name" ? "min-width:220px" : null);
            // C# gives each foreach iteration a fresh `key` variable, so each header's click
            // handler keeps its own column.
            builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortBy(key)));
            builder.AddContent(70, label);
            // Only the active column shows an arrow: ▲ for ascending, ▼ for descending. A null
            // adds no content.
            builder.AddContent(71, key == _sortKey ? (_sortDesc ? " ▼" : " ▲") : null);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(72, "tbody");
        foreach (var line in Sorted())
        {
            builder.OpenElement(73, "tr");
            // Rows are keyed by the line object itself, so when a sort or search reorders the
            // list, the diff moves each existing row instead of rewriting cells in place. Two
            // lines that are the same object would give duplicate keys.
            builder.SetKey(line);
            // Selection is checked by reference, not by value. A null `_selected` leaves every row
            // unlit.
            builder.AddAttribute(74, "class", "clickable " + (ReferenceEquals(line, _selected) ? "selected" : null));
            builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                _selected = line;
            }));

            builder.OpenElement(76, "td");
            builder.OpenElement(77, "div");
            builder.AddContent(78, line.NameAr);
            builder.CloseElement();
            if (!string.IsNullOrEmpty(line.SecondNameAr))
            {
                builder.OpenElement(79, "div");
                builder.AddAttribute(80, "class", "sub");
                builder.OpenElement(81, "span");
                builder.AddAttribute(82, "class", "ltr");
                builder.AddContent(83, line.SecondNameAr);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(84, "td");
            builder.AddContent(85, line.FormAr);
            builder.CloseElement();

            // The on-hand figure turns red and bold only when the row is out of stock.
            Cell(builder, 86, "ltr num " + (line.Row.IsOut ? "danger-text bold" : null), line.OnHandText);
            Cell(builder, 87, "ltr num", line.BatchCountText);
            Cell(builder, 88, "ltr num", line.NearestExpiryText);
            Cell(builder, 89, "ltr num", line.PackPriceText);
            Cell(builder, 90, "ltr num", line.ShelfValueText);
            Cell(builder, 91, "ltr", line.LocationText);

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<CareStateBlock>(92);
        // The empty-state block is shown whenever there are no lines to list, whether nothing is
        // recorded or nothing matches.
        builder.AddComponentParameter(93, "Visible", Vm.Lines.Count == 0);
        builder.AddComponentParameter(94, "Title", "لا أصناف");
        builder.AddComponentParameter(95, "Detail", "لم يُسجَّل صنفٌ بعد، أو لا شيءَ يطابق ما بحثتَ عنه. جرّب «الكلّ»، أو أضف صنفًا من «بطاقة الصنف».");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>A figure tile: a caption above a number.</summary>
    private static void Tile(RenderTreeBuilder builder, int sequence, string tileClass, string caption, string figureClass, string figure)
    {
        // The region gives this helper its own sequence space starting at 0. Every call therefore
        // needs a distinct outer sequence, and the numbers inside never clash with the caller's.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", tileClass);
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "sl-cap");
        builder.AddContent(4, caption);
        builder.CloseElement();
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", figureClass);
        builder.AddContent(7, figure);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>A filter chip with its count; lit while its filter is the current one.</summary>
    private void Chip(RenderTreeBuilder builder, int sequence, StockFilter filter, string tone, string label, string count, Func<Task> onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        // With a null tone no extra class is added. The lit chip gains "active", and an unlit one
        // concatenates null, which adds nothing.
        builder.AddAttribute(2, "class", "btn compact sl-chip " + (tone is null ? "" : tone + " ") + (Vm.Filter == filter ? "active" : null));
        // Chips are left out of the tab order, so keyboard focus moves from the search box
        // straight on.
        builder.AddAttribute(3, "tabindex", "-1");
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddContent(5, label);
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "micro sl-chip-n num");
        builder.AddContent(8, count);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>A table cell holding one span.</summary>
    private static void Cell(RenderTreeBuilder builder, int sequence, string spanClass, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "td");
        builder.OpenElement(1, "span");
        builder.AddAttribute(2, "class", spanClass);
        builder.AddContent(3, text);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>A header click: a new column ascends first, the same one flips.</summary>
    private void SortBy(string key)
    {
        if (_sortKey == key)
        {
            // Clicking the same header again flips only the direction. The column stays the same.
            _sortDesc = !_sortDesc;
            return;
        }

        _sortKey = key;
        // A new column always starts ascending, whatever direction the previous column had.
        _sortDesc = false;
    }

    /// <summary>
    /// The lines in the order the operator asked for. `OrderBy` is stable,
    /// so equal keys keep the loaded order; the name header and any unknown
    /// key sort by the Arabic name.
    /// </summary>
    private IEnumerable<StockLookupLine> Sorted()
    {
        // With no header clicked, the view model's own order is shown unchanged and nothing is
        // copied.
        if (_sortKey is null)
        {
            return Vm.Lines;
        }

        // Each key is returned as IComparable, so value-type columns are boxed and compared
        // through their default comparer. The name header and any unlisted key both fall through
        // to the Arabic name.
        System.Func<StockLookupLine, System.IComparable> key = _sortKey switch
        {
          "form" => l => l.FormAr,
          "onhand" => l => l.Row.OnHandBase,
          "batches" => l => l.Row.BatchCount,
          "expiry" => l => l.Row.NearestExpiry,
          "price" => l => l.Row.PackSalePriceMilli,
          "value" => l => l.Row.ShelfValueMilli,
          "location" => l => l.Row.LocationCode,
          _ => l => l.NameAr
        }
        ;

        // The sorted result is copied once per render, so the table loop does not re-run the sort.
        // Keys of different runtime types under one column would throw when compared.
        return _sortDesc
            ? Vm.Lines.OrderByDescending(key).ToList()
            : Vm.Lines.OrderBy(key).ToList();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Loading runs after the first render, so the screen paints its frame before the lines
            // arrive. It does not run again on later renders; the refresh button reloads.
            await Run(Vm.LoadCommand);
        }
    }
}
