/*
 * Immutable supplier-invoice receiving request: invoice header data, invoice-level discount and
 * charges, user, and its ReceivingLine entries.
 */
namespace AlsaNor.Data.Purchasing;

public sealed record ReceivingRequest(
    Guid SupplierId,
    string SupplierInvoiceNo,
    string InvoiceDate,
    string? DueDate,
    long InvoiceDiscountMinor,
    long OtherChargesMinor,
    Guid AppUserId,
    string? Notes,
    IReadOnlyList<ReceivingLine> Lines);
