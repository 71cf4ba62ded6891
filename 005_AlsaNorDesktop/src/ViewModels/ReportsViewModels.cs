using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlsaNor.Core;
using AlsaNor.Data.Reports;
using AlsaNor.Core.Inventory;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>A finance-register line: a labelled figure for one classification.</summary>
public sealed record ReportFigureLine(string LabelAr, string ValueText);

/// <summary>
/// The cash book: one running-balance row.
///
/// The amount is shown without a sign, with its direction in a column of its own.
/// </summary>
public sealed record ShiftCashBookRow(CashBookLine Line, bool ShiftIsFrozen)
{
    /// <summary>The classification, by its Arabic name.</summary>
    public string ClassAr => CashBookRow.ClassOf(Line);

    /// <summary>Whether the movement comes in or goes out.</summary>
    public string DirectionAr => Line.IsInbound ? "داخل" : "خارج";

    /// <summary>
    /// The amount as a value with no sign of its own. Direction is its own column, and
    /// a signed figure here would read the same movement two ways.
    /// </summary>
    public string AmountAr => MoneyText.FormatWholeDinars(Money.FromMilli(Math.Abs(Line.AmountMinor)));

    /// <summary>
    /// The drawer balance after the row, shown only once the shift is frozen.
    /// </summary>
    public string RunningBalanceAr => ShiftIsFrozen
        ? MoneyText.FormatWholeDinars(Money.FromMilli(Line.RunningBalanceMinor))
        : string.Empty;

    /// <summary>
    /// What the row says: the expense category a movement was tagged with, or else
    /// its reason.
    /// </summary>
    public string DetailAr => string.IsNullOrEmpty(Line.ExpenseCategoryAr) ? Line.ReasonAr : Line.ExpenseCategoryAr!;

    /// <summary>Which named staff member the row traces to.</summary>
    public string ActorAr => Line.ActorDisplayName;
}

/// <summary>
/// One page of a report list, plus whether there is another page.
///
/// A list rebuilds in place instead of growing: paging exists to bound what is on
/// screen, and appending a page to the previous one would defeat that.
/// </summary>
public sealed partial class PagedReportSection<TRow> : ObservableObject
{
    /// <summary>Zero-based page index of what is shown.</summary>
    [ObservableProperty]
    private int _pageIndex;

    /// <summary>The rows of the page shown.</summary>
    public ObservableCollection<TRow> Rows { get; } = new();

    /// <summary>Whether a further page exists.</summary>
    [ObservableProperty]
    private bool _hasMore;

    /// <summary>The page number as an operator reads it: one-based, unlike the index.</summary>
    public string PageNumberText => (PageIndex + 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Clearing before adding keeps only one page on screen; an empty list leaves the section
    /// empty, with the index and the more flag still updated.
    /// </summary>
    public void Fill(IReadOnlyList<TRow> rows, int pageIndex, bool hasMore)
    {
        // A null page throws before Clear, so the rows already shown stay as they were.
        ArgumentNullException.ThrowIfNull(rows);
        Rows.Clear();
        foreach (var row in rows) Rows.Add(row);
        // Setting the index after the rows means the page number and the rows it labels change
        // together once the fill is done.
        PageIndex = pageIndex;
        HasMore = hasMore;
    }

    /// <summary>
    /// PageNumberText is derived, so it needs its own change notice whenever the index moves, or
    /// the page label would stay stale.
    /// </summary>
    partial void OnPageIndexChanged(int value) => OnPropertyChanged(nameof(PageNumberText));
}

/// <summary>One row of the most-sold-items list.</summary>
public sealed record TopSellingItemLine(TopSellingItemRow Row)
{
    public string Sku => Row.Sku;

    public string ItemNameAr => Row.ItemNameAr;

    /// <summary>Units sold, in the item's base unit.</summary>
    public string QtyText => Row.QtySoldBase.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Packs sold, as the operator counts the stock. Shown beside the base quantity.
    /// </summary>
    public string PacksText => Row.PacksSoldDisplay.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Revenue and profit are shown in whole dinars while cost uses fils, so the three figures on a
    /// row are not rounded the same way.
    /// </summary>
    public string RevenueText => MoneyText.FormatWholeDinars(Money.FromMilli(Row.RevenueMinor));

    /// <summary>
    /// Cost keeps fils precision; in whole dinars a small per-unit cost could show as zero beside a
    /// nonzero profit.
    /// </summary>
    public string CostText => MoneyText.FormatFils(Money.FromMilli(Row.CostMinor));

    public string ProfitText => MoneyText.FormatWholeDinars(Money.FromMilli(Row.GrossProfitMinor));

    public string SaleCountText => Row.SaleCount.ToString("N0", CultureInfo.InvariantCulture);
}

/// <summary>One row of the profitability-by-batch list.</summary>
public sealed record BatchProfitLine(BatchProfitRow Row)
{
    public string ItemNameAr => Row.ItemNameAr;

    public string BatchNo => Row.BatchNo;

    public string ExpiryDate => Row.ExpiryDate;

    public string QtyText => Row.QtySoldBase.ToString("N0", CultureInfo.InvariantCulture);

    public string RevenueText => MoneyText.FormatWholeDinars(Money.FromMilli(Row.RevenueMinor));

    public string CostText => MoneyText.FormatFils(Money.FromMilli(Row.CostMinor));

    public string ProfitText => MoneyText.FormatWholeDinars(Money.FromMilli(Row.GrossProfitMinor));

    /// <summary>
    /// Margin as a percentage, to two decimals, from basis points. The division is
    /// display-only.
    /// </summary>
    public string MarginText
    {
        get
        {
            // Integer division keeps the margin exact; for example 1234 bp gives 12.34% and -5 bp
            // gives -0.05%.
            long bp = Row.MarginBp;
            // The sign is taken off first and put back as text, because the remainder of a
            // negative value is negative and would print wrongly after the point.
            string sign = bp < 0 ? "-" : string.Empty;
            long abs = Math.Abs(bp);
            return string.Create(CultureInfo.InvariantCulture, $"{sign}{abs / 100}.{abs % 100:D2}%");
        }
    }
}

/// <summary>One row of the stock-discrepancy audit.</summary>
public sealed record StockDiscrepancyLine(StockDiscrepancyRow Row)
{
    public string BusinessDate => Row.BusinessDate;

    public string ItemNameAr => Row.ItemNameAr;

    public string BatchNo => Row.BatchNo;

    public string QtyDeltaText => Row.QtyDelta.ToString("N0", CultureInfo.InvariantCulture);

    public string ReasonCode => Row.ReasonCode;

    /// <summary>
    /// The Arabic reason is looked up from the code, and the raw code is shown too, so a code
    /// without an Arabic mapping still stays visible.
    /// </summary>
    public string ReasonAr => ShortageReasonCodes.ArabicFor(Row.ReasonCode);

    public string? Notes => Row.Notes;
}
