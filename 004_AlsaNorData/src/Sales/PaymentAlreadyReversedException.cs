namespace AlsaNor.Data.Sales;

/// <summary>
/// A customer payment was asked to be reversed a second time, or is itself a reversal: a collection
/// is undone once, by one negative row.
/// </summary>
public sealed class PaymentAlreadyReversedException : Exception
{
    public PaymentAlreadyReversedException(Guid customerPaymentId, string message)
        : base(message)
    {
        CustomerPaymentId = customerPaymentId;
    }

    public PaymentAlreadyReversedException(Guid customerPaymentId, string message, Exception innerException)
        : base(message, innerException)
    {
        CustomerPaymentId = customerPaymentId;
    }

    /// <summary>The payment that was asked to be reversed.</summary>
    public Guid CustomerPaymentId { get; }

    /// <summary>The operator-facing message, in the cashier's language.</summary>
    public string ArabicMessage => "هذه الدفعة أُلغيت من قبل، ولا تُلغى مرتين.";
}
