using System;
using System.Collections.Generic;
using System.Globalization;

namespace AlsaNor.Data.Purchasing;

/// <summary>A supplier return field rejected before it reached the CHECK constraint.</summary>
public sealed class InvalidSupplierReturnFieldException : ArgumentException
{
    /// <summary>
    /// The field name doubles as ArgumentException.ParamName, and the permitted values are joined
    /// in list order into both messages.
    /// </summary>
    public InvalidSupplierReturnFieldException(string fieldName, string value,
        IReadOnlyList<string> permitted)
        : base(string.Format(CultureInfo.InvariantCulture,
            "'{0}' is not a valid supplier return {1}; migration 012 permits only: {2}.",
            value, fieldName, string.Join(", ", permitted)), fieldName)
    {
        FieldName = fieldName;
        Value = value;
        Permitted = permitted;
    }

    public string FieldName { get; }
    public string Value { get; }
    public IReadOnlyList<string> Permitted { get; }

    /// <summary>
    /// Joined with the Arabic comma so the list reads naturally in Arabic; formatting is invariant
    /// so numbers and separators do not follow the current culture.
    /// </summary>
    public string ArabicMessage =>
        string.Format(CultureInfo.InvariantCulture,
            "القيمة «{0}» غير مقبولة في الحقل «{1}» من مرتجع المورّد. المسموح: {2}.",
            Value, FieldName, string.Join("، ", Permitted));
}

/// <summary>
/// Raised when a return would take a batch's stock below zero. The guarded UPDATE
/// affects no row in that case, and nothing of the return is posted.
/// </summary>
public sealed class SupplierReturnStockGuardException : Exception
{
    /// <summary>
    /// QtyBase is in base units, as on SupplierReturnLineRequest, so the message reports the same
    /// figure the guarded UPDATE tried to subtract.
    /// </summary>
    public SupplierReturnStockGuardException(Guid itemBatchId, long qtyBase)
        : base(string.Format(CultureInfo.InvariantCulture,
            "Batch {0} could not give up {1} base units: the guarded UPDATE affected no "
            + "row, so the batch does not hold that quantity or it moved while this return "
            + "was being written. Nothing was posted.", itemBatchId, qtyBase))
    {
        ItemBatchId = itemBatchId;
        QtyBase = qtyBase;
    }

    public Guid ItemBatchId { get; }
    public long QtyBase { get; }

    /// <summary>
    /// The Arabic text carries only the quantity, not the batch id; the batch stays on ItemBatchId
    /// for callers that need it.
    /// </summary>
    public string ArabicMessage =>
        string.Format(CultureInfo.InvariantCulture,
            "لا يمكن إرجاع {0} وحدة من هذه الدفعة — الرصيد لا يكفي أو تغيّر أثناء تسجيل "
            + "المرتجع. لم يُسجَّل شيء.", QtyBase);
}

/// <summary>One line of a supplier return.</summary>
/// <param name="ItemBatchId">The batch to return from.</param>
/// <param name="QtyBase">Base units to return.</param>
public sealed record SupplierReturnLineRequest(Guid ItemBatchId, long QtyBase);

/// <summary>A supplier return.</summary>
public sealed record SupplierReturnRequest(
    Guid SupplierId,
    Guid? PurchaseInvoiceId,
    string Reason,
    string SettlementType,
    string? CreditNoteNo,
    Guid AppUserId,
    string? Notes,
    IReadOnlyList<SupplierReturnLineRequest> Lines);

/// <summary>
/// TotalMinor is in minor currency units, so 12.50 would be 1250.
/// </summary>
public sealed record SupplierReturnResult(Guid SupplierReturnId, string ReturnNumber,
    long TotalMinor);
