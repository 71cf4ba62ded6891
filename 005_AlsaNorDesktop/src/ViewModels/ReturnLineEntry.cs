using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using AlsaNor.Data.Sales;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// One returnable sale line in the window: how much is left to return (sold minus already
/// returned), what to take back this time, and the line's two decisions — a sellable unit
/// goes back on the shelf by default, a damaged/expired/opened one defaults to not restocked.
/// </summary>
public sealed partial class ReturnLineEntry : ObservableObject
{
    public ReturnLineEntry(ReturnableSaleLine line)
    {
        ArgumentNullException.ThrowIfNull(line);
        Line = line;
    }

    public ReturnableSaleLine Line { get; }

    public Guid SaleLineId => Line.SaleLineId;

    public string NameAr => Line.ItemNameSnapshot;

    /// <summary>
    /// Clamped at zero so an over-returned line shows 0 left rather than a negative count, e.g.
    /// sold 3, returned 4 gives 0.
    /// </summary>
    public long QtyRemainingBase => Math.Max(0L, Line.QtySoldBase - Line.QtyReturnedBase);

    /// <summary>"sold N · batch X" — the pharmacist reads what was sold and from which batch.</summary>
    public string SoldAr => Line.BatchNoSnapshot.Length > 0
        ? Line.QtySoldBase.ToString(CultureInfo.InvariantCulture) + " · دفعة " + Line.BatchNoSnapshot
        : Line.QtySoldBase.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Invariant culture keeps Western digits whatever the thread culture is, the same as SoldAr.
    /// </summary>
    public string RemainingAr => QtyRemainingBase.ToString(CultureInfo.InvariantCulture);

    /// <summary>In the base unit, as a whole number.</summary>
    [ObservableProperty]
    private string _qtyToReturnText = string.Empty;

    /// <summary>Whether the returned units go back on the shelf.</summary>
    [ObservableProperty]
    private bool _restock = true;

    /// <summary>
    /// Holds the English wire code; the Arabic word comes from SaleReturnLabels.ConditionAr. A new
    /// line starts as Sellable, which matches Restock starting true.
    /// </summary>
    [ObservableProperty]
    private string _conditionCode = "Sellable";

    // A unit that is not sellable turns restocking off; the pharmacist may still flip the
    // check box afterwards.
    partial void OnConditionCodeChanged(string value)
    {
        // Ordinal and case-sensitive, so any value other than exactly Sellable, including an empty
        // or unknown code, clears Restock. Going back to Sellable does not set it again.
        if (!string.Equals(value, "Sellable", StringComparison.Ordinal))
        {
            Restock = false;
        }
    }
}
