/*
 * Immutable request and result records for supplier payments and settlement discounts, plus an
 * ArgumentException subtype for rejecting invalid settlements.
 */
using System.Data.Common;

namespace AlsaNor.Data.Purchasing;

/// <summary>
/// Unlike the discount request, this carries a payment method and an optional cash session instead
/// of a reason text.
/// </summary>
public sealed record SupplierPaymentRequest(
    Guid SupplierId,
    long AmountMinor,
    string PaymentMethod,
    Guid? CashSessionId,
    Guid? PurchaseInvoiceId,
    string NoteAr,
    Guid AppUserId,
    Guid? ApprovedByUserId);

public sealed record SupplierSettlementDiscountRequest(
    Guid SupplierId,
    long AmountMinor,
    string ReasonAr,
    Guid? PurchaseInvoiceId,
    string NoteAr,
    Guid AppUserId,
    Guid? ApprovedByUserId);

/// <summary>
/// CashMovementId is nullable, so a result may have no linked cash movement.
/// </summary>
public sealed record RecordedSupplierSettlement(
    Guid SettlementId,
    string SettlementNumber,
    string SettlementType,
    long AmountMinor,
    Guid? CashMovementId);

/// <summary>
/// Handlers that catch ArgumentException also catch this.
/// </summary>
public sealed class InvalidSupplierSettlementException : ArgumentException
{
    public InvalidSupplierSettlementException(string message) : base(message) { }

    public InvalidSupplierSettlementException(string message, string paramName) : base(message, paramName) { }

    public InvalidSupplierSettlementException() { }

    public InvalidSupplierSettlementException(string message, Exception innerException) : base(message, innerException) { }
}
