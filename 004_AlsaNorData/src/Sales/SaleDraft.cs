/*
 * Immutable description of an unfinished sale, with its lines, payments and adjustments.
 */
namespace AlsaNor.Data.Sales;

/// <summary>
/// DiscountApprovedByUserId is optional and defaults to null.
/// </summary>
public sealed record SaleDraft(
    Guid AppUserId,
    Guid CashSessionId,
    Guid? CustomerId,
    Guid? PrescriptionId,
    IReadOnlyList<SaleDraftLine> Lines,
    IReadOnlyList<SaleDraftPayment> Payments,
    long InvoiceDiscountMinor,
    IReadOnlyList<SaleShortageAdjustment> Adjustments,
    string? Notes,
    Guid? DiscountApprovedByUserId = null);
