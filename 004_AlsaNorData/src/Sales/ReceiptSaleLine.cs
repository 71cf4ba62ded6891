using AlsaNor.Core.Inventory;

namespace AlsaNor.Data.Sales;

/// <summary>
/// One stored <c>sale_lines</c> row as a receipt prints it, with the item's pack shape read beside it.
/// Money is in milli units as stored; quantities are base units.
/// </summary>
public sealed record ReceiptSaleLine(
    int DraftLineNo,
    string ItemNameSnapshot,
    string BaseUnitCode,
    int UnitsPerPack,
    int? UnitsPerSubpack,
    long QtyBase,
    long QtyPacksDisplay,
    long UnitPriceMilli,
    long PackPriceAppliedMilli,
    long GrossAmountMilli,
    long ItemPackSalePriceMilli)
{
    /// <summary>The line's pack shape, with the units per pack the sale was recorded at.</summary>
    public PackModel ToPackModel() => PackModel.Create(BaseUnitCode, UnitsPerPack, UnitsPerSubpack);
}
