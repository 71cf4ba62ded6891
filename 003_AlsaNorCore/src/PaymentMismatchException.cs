using System.Globalization;

namespace AlsaNor.Core;

/// <summary>
/// Thrown when the supplied payment legs (one or split) do not sum to the invoice head's total
/// (paid equals total).
/// </summary>
public sealed class PaymentMismatchException : Exception
{
    /// <summary>
    /// Message places are swapped against the argument order, so {1} is the paid amount and {0} the
    /// expected.
    /// </summary>
    public PaymentMismatchException(long expectedMinor, long paidMinor)
        : base(string.Format(CultureInfo.InvariantCulture, "Payments total {1} but the invoice total is {0}.", expectedMinor, paidMinor))
    {
        ExpectedMinor = expectedMinor;
        PaidMinor = paidMinor;
    }

    public long ExpectedMinor { get; }

    public long PaidMinor { get; }

    /// <summary>Arabic message for the cashier UI layer.</summary>
    public string ArabicMessage => "المدفوعات لا تساوي إجمالي الفاتورة.";
}
