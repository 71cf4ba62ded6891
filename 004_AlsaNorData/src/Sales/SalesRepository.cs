using Microsoft.Data.Sqlite;
using AlsaNor.Core;

namespace AlsaNor.Data.Sales;

/// <summary>The stored values of <c>sales.status</c> that readers test a sale against.</summary>
public static class SalesRepository
{
    /// <summary>A sale held before completion.</summary>
    public const string StatusParked = "Parked";

    /// <summary>A sale voided after it was recorded.</summary>
    public const string StatusCancelled = "Voided";
}

/// <summary>
/// Stored record of one sale. Monetary values are whole thousandths (milli units).
/// </summary>
public sealed record StoredSale(
    Guid SaleId,
    string InvoiceNumber,
    string BusinessDate,
    long SaleDateTimeUtc,
    long SubtotalMinor,
    long LineDiscountMinor,
    long InvoiceDiscountMinor,
    long RoundingAdjustmentMinor,
    long TotalMinor,
    long PaidMinor,
    long ChangeMinor,
    long CreditMinor,
    string PaymentMethod,
    Guid? CustomerId,
    long? CustomerBalanceMinor,
    IReadOnlyList<ReceiptSaleLine> Lines);

/// <summary>
/// A refund was asked for a method that cannot settle it: account refunds are
/// refused till the customer account and its balance are posted as themselves.
/// Accepting one would return the goods and leave the debt standing, with no
/// balance check able to see it.
/// </summary>
public sealed class UnsupportedRefundMethodException : Exception
{
    /// <summary>
    /// Only the message text is formatted with the invariant culture, so it reads the same on any
    /// machine; the operator wording lives in ArabicMessage.
    /// </summary>
    public UnsupportedRefundMethodException(string method)
        : base(string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "Refund method '{0}' is not supported yet: it would return the goods and leave the debt " +
            "standing, and no balance check would see it.",
            method))
    {
        // Kept as given, so a caller can tell which refund method code was refused without parsing
        // the message.
        Method = method;
    }

    /// <summary>The refund method code that was refused.</summary>
    public string Method { get; }

    /// <summary>The operator-facing message, in the cashier's language.</summary>
    public string ArabicMessage =>
        "الإرجاع إلى حساب الزبون (آجل) غير مدعوم في هذه النسخة. أرجِع المبلغ نقدًا أو بالبطاقة، " +
        "أو سجّل الإرجاع كاستبدال.";
}

/// <summary>
/// The sale carried credit, so it cannot be returned yet: a return settles cash
/// against a debt on the sale, and until the account/balance step lands the
/// customer's balance has to stand. Settling it would pay the return out of the
/// drawer without lowering what the customer owes.
/// </summary>
public sealed class CreditSaleReturnNotSupportedException : Exception
{
    /// <summary>
    /// The credit amount is reported in milli units as stored on the sale: a value of 12500 is
    /// printed as 12500 milli, not converted to a larger unit.
    /// </summary>
    public CreditSaleReturnNotSupportedException(Guid saleId, long creditAmountMinor)
        : base(string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "Sale {0} carries {1} milli of credit, so no return against it can be settled yet: the " +
            "goods would come back, the drawer would pay out, and the debt would stand where no " +
            "balance check can see it.",
            saleId,
            creditAmountMinor))
    {
        // Both values are kept so the caller can point the cashier at the refused sale and the
        // credit it carried without parsing the message.
        SaleId = saleId;
        CreditAmountMinor = creditAmountMinor;
    }

    /// <summary>The identifier of the sale that was refused.</summary>
    public Guid SaleId { get; }

    /// <summary>The credit that sale carried, in milli units.</summary>
    public long CreditAmountMinor { get; }

    /// <summary>The operator-facing message, in the cashier's language.</summary>
    public string ArabicMessage =>
        "لا يمكن إرجاع فاتورة بيع آجل في هذه النسخة: الإرجاع لا يُنقص دين الزبون، ودفع النقد يخرج " +
        "من الصندوق مقابل بضاعة لم تُدفع. سجّل تسوية على حساب الزبون بدل الإرجاع.";
}

/// <summary>
/// One line the cashier chose to return: the line of the original sale by
/// identifier and a positive quantity in the sale's own base unit.
/// </summary>
public sealed record SaleReturnLineRequest(
    Guid OriginalSaleLineId,
    long QtyBase,
    bool Restock,
    string ItemCondition);

/// <summary>
/// One return transaction: the sale being returned against, who and where, the
/// customer the return is recorded against, the reason, how the refund is
/// settled, and the chosen lines.
/// </summary>
public sealed record SaleReturnRequest(
    Guid OriginalSaleId,
    Guid AppUserId,
    Guid CashSessionId,
    Guid? CustomerId,
    string Reason,
    string RefundMethod,
    IReadOnlyList<SaleReturnLineRequest> Lines);
