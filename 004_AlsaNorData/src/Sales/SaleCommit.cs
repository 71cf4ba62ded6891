using AlsaNor.Core.Pricing;

namespace AlsaNor.Data.Sales;

/// <summary>
/// Immutable snapshot of a committed sale.
/// </summary>
public sealed record SaleCommitResult(
    Guid SaleId,
    string InvoiceNumber,
    AlsaNor.Core.Pricing.SaleTotals Totals,
    IReadOnlyList<CommittedSaleLine> Lines,
    long DeviceSequence,
    string BusinessDate)
{
    /// <summary>
    /// Per-tender breakdown of the sale; empty unless set.
    /// </summary>
    public IReadOnlyList<CommittedTender> Payments { get; init; } =
        Array.Empty<CommittedTender>();
}

/// <summary>
/// One committed payment, mirroring a <c>SalePayment</c> row.
/// </summary>
public sealed record CommittedTender(
    Guid SalePaymentId,
    string Method,
    long AmountMinor,
    long AmountTenderedMinor,
    long ChangeMinor);

/// <summary>
/// A committed line flattened onto its denormalised presentation
/// columns.  Money is in minor or milli units as named, stock is in
/// base units.
/// </summary>
public sealed record CommittedSaleLine(
    Guid SaleLineId,
    Guid ItemId,
    Guid ItemBatchId,
    int LineNo,
    int DraftLineNo,
    long QtyBase,
    long QtyPacksDisplay,
    int UnitsPerPackSnapshot,
    long UnitPriceMilli,
    long PackPriceAppliedMilli,
    long GrossAmountMilli,
    long LineDiscountMinor,
    long LineTotalMinor,
    long UnitCostMilli,
    string ItemNameSnapshot,
    string? BatchNoSnapshot,
    string? ExpiryDateSnapshot,
    int FefoRank);
