namespace AlsaNor.Data.Sales;

/// <summary>
/// One line of a sale being rung up: the item, the quantity in its base unit, the line discount in
/// minor units, and the batch the cashier forced, or null to let FEFO choose.
/// </summary>
public sealed record SaleDraftLine(
    Guid ItemId,
    long QtyBase,
    long LineDiscountMinor,
    Guid? ForcedBatchId = null);
