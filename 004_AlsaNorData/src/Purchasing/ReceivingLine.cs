/*
 * Immutable record of one received line: item, batch, expiry, quantities, cost and prices;
 * LocationCode defaults to an empty string.
 */
namespace AlsaNor.Data.Purchasing;

public sealed record ReceivingLine(
    Guid ItemId,
    string BatchNo,
    string ExpiryDate,
    long QtyPacks,
    int UnitsPerPackAtPurchase,
    long QtyBase,
    long BonusQtyBase,
    long UnitCostMilli,
    long LineDiscountMinor,
    long SalePriceAtReceiptMilli,
    long PackSalePriceAtReceiptMilli,
    string LocationCode = "");
