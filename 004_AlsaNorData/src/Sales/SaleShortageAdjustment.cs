namespace AlsaNor.Data.Sales;

/// <summary>
/// A signed stock shortage found at the till: the quantity (base units) added back to a batch before
/// the sale allocates from it, with its reason code, note and the user who approved it.
/// </summary>
public sealed record SaleShortageAdjustment(
    Guid ItemId,
    Guid ItemBatchId,
    long QtyBase,
    string ReasonCode,
    string Notes,
    Guid? ApprovedByUserId);
