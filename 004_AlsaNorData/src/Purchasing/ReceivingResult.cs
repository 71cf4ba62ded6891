/*
 * Immutable receiving outcome: purchase invoice id, invoice number, total, and batch ids.
 */
namespace AlsaNor.Data.Purchasing;

public sealed record ReceivingResult(
    Guid PurchaseInvoiceId,
    string InvoiceNumber,
    long TotalMinor,
    IReadOnlyList<Guid> BatchIds);
