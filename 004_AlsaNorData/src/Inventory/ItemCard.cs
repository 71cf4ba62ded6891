using AlsaNor.Core.Inventory;

namespace AlsaNor.Data.Inventory;

/// <summary>
/// One item as the till prices and shows it: its names, pack shape, sale mode and prices (milli
/// units), and its clinical flags.
/// </summary>
public sealed record ItemCard(
    Guid ItemId,
    string Sku,
    string NameAr,
    string BaseUnitCode,
    int UnitsPerPack,
    int? UnitsPerSubpack,
    string SaleMode,
    long PackSalePriceMilli,
    long PackWholesalePriceMilli,
    long DefaultSalePriceMilli,
    bool RequiresPrescription,
    bool IsControlled)
{
    /// <summary>The item's pack shape.</summary>
    public PackModel ToPackModel() => PackModel.Create(BaseUnitCode, UnitsPerPack, UnitsPerSubpack);

    /// <summary>The stored sale mode by name; an unknown value sells by the pack.</summary>
    public AlsaNor.Core.Inventory.SaleMode ToSaleMode() =>
        Enum.TryParse(SaleMode, ignoreCase: false, out AlsaNor.Core.Inventory.SaleMode mode)
            ? mode
            : AlsaNor.Core.Inventory.SaleMode.Pack;
}
