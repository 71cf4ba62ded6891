namespace AlsaNor.Data.Inventory;

/// <summary>
/// A shelf code with how many batches and distinct items sit on it and how
/// many base units those batches hold.
/// </summary>
public sealed record ShelfRow(
    string LocationCode,
    int BatchCount,
    int ItemCount,
    long UnitsOnHand);

/// <summary>
/// One batch standing on a shelf.
/// </summary>
public sealed record ShelfBatchRow(
    Guid ItemBatchId,
    string ItemNameAr,
    string BatchNo,
    string ExpiryDate,
    long QtyOnHandBase,
    string LocationCode);
