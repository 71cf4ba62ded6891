using System.Globalization;
using AlsaNor.Data.Purchasing;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// One received – or still-being-keyed – line, paired with the item's NAME. <see cref="ReceivingLine"/>
/// and <see cref="SkeletonItemDraft"/> carry an item id and nothing else; the receipt page needs the
/// name the cashier typed (and, for a known item, the name the catalogue returned) to render the
/// "this delivery" list, hold a "لا يزال مسودة" line across a catalogue refresh, and compose the
/// label line. Kept beside the mapping it feeds so the two can't drift.
/// </summary>
public sealed record KeyedReceivingLine(string ItemNameAr, ReceivingLine Line)
{
    /// <summary>"١٢٠ + ٦٠ مجّانًا" when any of it is a gift (the gift clause already says how much the buy needs), else just the shelf quantity.</summary>
    public string QuantityText => Line.BonusQtyBase == 0
        ? Line.QtyBase.ToString(CultureInfo.InvariantCulture)
        : $"{Line.QtyBase.ToString(CultureInfo.InvariantCulture)} + {Line.BonusQtyBase.ToString(CultureInfo.InvariantCulture)} مجّانًا";

    /// <summary>
    /// Shown as the raw milli-unit integer, invariant digits, no decimal scaling; 12500 displays as
    /// 12500.
    /// </summary>
    public string UnitCostText => Line.UnitCostMilli.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// An empty location code means the line goes to the item's usual place, so the cashier sees
    /// that phrase instead of a blank cell.
    /// </summary>
    public string LocationText => Line.LocationCode.Length == 0 ? "الموقع المعتاد" : Line.LocationCode;
}
