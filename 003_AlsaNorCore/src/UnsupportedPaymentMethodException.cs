using System.Globalization;

namespace AlsaNor.Core;

/// <summary>
/// Thrown when a payment leg carries a method that is known to the schema vocabulary but not
/// supported by this software version -- e.g. <c>insurance</c>.
/// </summary>
public sealed class UnsupportedPaymentMethodException : Exception
{
    /// <summary>
    /// The English message carries the method string, but the Arabic message below always names
    /// insurance, whatever the method was.
    /// </summary>
    public UnsupportedPaymentMethodException(string method)
        : base(string.Format(
            CultureInfo.InvariantCulture,
            "Payment method '{0}' is not supported yet.",
            method))
    {
        Method = method;
    }

    /// <summary>The offending payment method string.</summary>
    public string Method { get; }

    /// <summary>Arabic message for the cashier UI layer.</summary>
    public string ArabicMessage => "الدفع عن طريق التأمين غير مدعوم في هذه النسخة.";
}
