using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Core;
using AlsaNor.Data.Reports;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>Supplies the Live Insights — net-of-returns sales for a business-date window,
/// read at the calling station's own branch. A seam, so the screen is testable.</summary>
public interface ILiveAnalyticsGateway
{
    /// <summary>Reads the report for the given business dates (inclusive).</summary>
    Task<LiveAnalyticsReport> ReadAsync(
        string fromBusinessDate,
        string toBusinessDate,
        CancellationToken cancellationToken = default);
}

/// <summary>Real <see cref="ILiveAnalyticsGateway"/> — the Data reader, this device's branch
/// only, the top ten slow movers. The screen never names a branch.</summary>
public sealed class LiveAnalyticsGateway : ILiveAnalyticsGateway
{
    private readonly LiveAnalyticsReader _reader;

    /// <summary>Creates a gateway over the Data-owned reader.</summary>
    public LiveAnalyticsGateway(LiveAnalyticsReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        _reader = reader;
    }

    /// <inheritdoc />
    public Task<LiveAnalyticsReport> ReadAsync(
        string fromBusinessDate, string toBusinessDate, CancellationToken cancellationToken = default)
        => _reader.ReadAsync(fromBusinessDate, toBusinessDate,
            10, cancellationToken);
}

/// <summary>One hour-of-day bucket ready for a bar — the hours with no sales are dropped.</summary>
public sealed class HourlyLine
{
    /// <summary>The full width of a busiest-hour bar, in device-independent units.</summary>
    public const double BarMaxWidth = 220d;

    /// <summary>Creates a bucket row.</summary>
    public HourlyLine(HourlySalesBucket bucket, int busiestSaleCount, bool isPeak)
    {
        ArgumentNullException.ThrowIfNull(bucket);
        Bucket = bucket;
        IsPeak = isPeak;
        // Width scales linearly with the busiest hour, e.g. 30 sales against a busiest hour of 120
        // gives 220 × 30 / 120 = 55. A busiest count of zero would divide by zero, so it gives a
        // zero width instead.
        BarWidth = busiestSaleCount > 0
            ? Math.Round(BarMaxWidth * bucket.SaleCount / busiestSaleCount, MidpointRounding.AwayFromZero)
            : 0d;
    }

    /// <summary>The raw bucket.</summary>
    public HourlySalesBucket Bucket { get; }

    /// <summary>True for the busiest hour — highlighted on the screen.</summary>
    public bool IsPeak { get; }

    /// <summary>How wide the bar is — relative to the busiest hour.</summary>
    public double BarWidth { get; }

    /// <summary>The hour, as a 24-hour Arabic/Latin string — e.g. "09:00".</summary>
    public string HourAr
        => string.Create(CultureInfo.InvariantCulture, $"{Bucket.Hour:00}:00");

    /// <summary>How many sale documents this hour produced.</summary>
    public string SaleCountText => Bucket.SaleCount.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>Net sales, net of returns, as whole dinars.</summary>
    public string SalesText
        => MoneyText.FormatWholeDinars(Money.FromMilli(Bucket.NetSalesMilli));

    /// <summary>Base units sold this hour, net of returns.</summary>
    public string QtyText => Bucket.QtySoldBase.ToString("N0", CultureInfo.InvariantCulture);
}

/// <summary>One section row ready for the grid — formatted once here, so the View binds and
/// does no culture arithmetic. "Unsectioned" is already folded together with the
/// "Store default" pool by the Data reader, so no catalog name leaks past this row.</summary>
public sealed class SectionLine
{
    /// <summary>Creates a section row.</summary>
    /// <param name="row">The aggregate row.</param>
    /// <param name="windowQtyBase">Total base units sold across the whole window — the
    /// denominator for the share bar. Empty text when the window sold nothing.</param>
    public SectionLine(SectionSalesRow row, long windowQtyBase)
    {
        ArgumentNullException.ThrowIfNull(row);
        Row = row;
        // The share is of base units, not money, rounded away from zero, e.g. 37 of 80 units gives
        // 46.25, shown as "46%". A window total of zero or less leaves the text empty rather than
        // dividing by it.
        ShareText = windowQtyBase <= 0
            ? string.Empty
            : string.Create(CultureInfo.InvariantCulture,
                $"{Math.Round(100d * row.QtySoldBase / windowQtyBase, MidpointRounding.AwayFromZero):0}%");
    }

    /// <summary>The raw row.</summary>
    public SectionSalesRow Row { get; }

    /// <summary>The section's Arabic name — or the folded Unsectioned fallback label.</summary>
    public string SectionNameAr => Row.SectionNameAr;

    /// <summary>Base units sold in this section across the window.</summary>
    public string QtyText => Row.QtySoldBase.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>Net sales, net of returns, as whole dinars.</summary>
    public string SalesText
        => MoneyText.FormatWholeDinars(Money.FromMilli(Row.NetSalesMilli));

    /// <summary>How many sale documents the section appears on — same scale as the branch
    /// comparison's Sale Count column (a sale-headline roll-up).</summary>
    public string SaleCountText => Row.SaleCount.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>This section's share of the window's total base units, whole percent — empty
    /// when the window sold nothing at all.</summary>
    public string ShareText { get; }
}

/// <summary>One fast-moving item row ready for the grid — formatted once here, so the View
/// binds and does no culture arithmetic.</summary>
public sealed class FastMoverLine
{
    /// <summary>Creates a fast-moving item row.</summary>
    public FastMoverLine(FastMovingItemRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        Row = row;
    }

    /// <summary>The raw row.</summary>
    public FastMovingItemRow Row { get; }

    /// <summary>The item's Arabic name.</summary>
    public string ItemNameAr => Row.ItemNameAr;

    /// <summary>The item's SKU.</summary>
    public string Sku => Row.Sku;

    /// <summary>How many distinct days in the window this item sold on, as text — e.g. "14
    /// من 30".</summary>
    public string DaysSoldText => string.Create(
        CultureInfo.InvariantCulture, $"{Row.DaysSold} من {Row.WindowDays}");

    /// <summary>Base units sold across the whole window, net of returns.</summary>
    public string QtyText => Row.QtySoldBase.ToString("N0", CultureInfo.InvariantCulture);
}

/// <summary>One branch's aggregate row ready for the grid — formatted once here, so the View
/// binds and does no culture arithmetic.</summary>
public sealed class BranchLine
{
    /// <summary>Creates a branch row.</summary>
    public BranchLine(BranchComparisonRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        Row = row;
    }

    /// <summary>The raw row.</summary>
    public BranchComparisonRow Row { get; }

    /// <summary>The branch's own Arabic name.</summary>
    public string NameAr => Row.NameAr;

    /// <summary>The permanent ASCII branch code — the stable identity for anything a human is
    /// asked to recognise; a rename never changes it.</summary>
    public string BranchCode => Row.BranchCode;

    /// <summary>"هذا الفرع" for the device's own branch, empty for every other row.</summary>
    public string ThisDeviceAr => Row.IsThisDevice ? "هذا الفرع" : string.Empty;

    /// <summary>"مخفي" for a deactivated branch, empty for an active branch.</summary>
    public string HiddenAr => Row.IsActive ? string.Empty : "مخفي";

    /// <summary>How many sale documents this branch finished in the window, as text.</summary>
    public string SaleCountText => Row.SaleCount.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>Gross sales, before returns, as whole dinars.</summary>
    public string GrossText
        => MoneyText.FormatWholeDinars(Money.FromMilli(Row.GrossSalesMilli));

    /// <summary>Returns, as whole dinars.</summary>
    public string RefundsText
        => MoneyText.FormatWholeDinars(Money.FromMilli(Row.RefundsMilli));

    /// <summary>Net of returns, as whole dinars.</summary>
    public string NetText
        => MoneyText.FormatWholeDinars(Money.FromMilli(Row.NetOfRefundsMilli));
}
