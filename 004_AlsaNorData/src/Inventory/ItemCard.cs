using AlsaNor.Core.Inventory;

namespace AlsaNor.Data.Inventory;

/// <summary>
/// One item as the till, the pickers and the sale commit read it: its names, its pack model and its
/// prices. Money values are integer thousandths; quantities are base units.
/// </summary>
public sealed record ItemCard(
    Guid ItemId,
    string Sku,
    string NameAr,
    string NameEn,
    string ScientificName,
    string StrengthText,
    string BaseUnitCode,
    int UnitsPerPack,
    int? UnitsPerSubpack,
    string SaleMode,
    long DefaultSalePriceMilli,
    long PackSalePriceMilli,
    long PackWholesalePriceMilli,
    bool RequiresPrescription,
    bool IsControlled,
    bool IsActive,
    string Barcode)
{
    /// <summary>The item's pack model, validated the way every quantity on it is split.</summary>
    public PackModel ToPackModel() => PackModel.Create(BaseUnitCode, UnitsPerPack, UnitsPerSubpack);

    /// <summary>How the item is sold, parsed from its stored text.</summary>
    public AlsaNor.Core.Inventory.SaleMode ToSaleMode() => SaleModes.Parse(SaleMode);
}

/// <summary>An item as the item card edits it: its id, its SKU and the draft the form fills.</summary>
public sealed record ItemEditCard(Guid ItemId, string Sku, NewItem Draft);

/// <summary>One entry of a catalogue picker (category, manufacturer, dosage form).</summary>
public sealed record CatalogueChoice(Guid Id, string NameAr);

/// <summary>Thrown when an item a write names does not exist or is deleted.</summary>
public sealed class ItemNotFoundException : Exception
{
    public ItemNotFoundException(Guid itemId)
        : base($"No live item carries id {itemId}.")
    {
    }
}
