using System.Globalization;
using AlsaNor.Core.Pricing;

namespace AlsaNor.Core;

/// <summary>
/// Thrown when an on-account sale is refused: the customer is not credit-enabled, or the sale
/// would push the customer above the credit limit.
/// </summary>
public sealed class CreditLimitExceededException : Exception
{
    public CreditLimitExceededException(
        CreditRefusalReason reason, long currentBalanceMinor, long creditAmountMinor, long? creditLimitMinor)
        : base(reason == CreditRefusalReason.CreditNotAllowed
            ? "The customer may not buy on credit."
            : "The sale would pass the customer's credit limit.")
    {
        Reason = reason;
        CurrentBalanceMinor = currentBalanceMinor;
        CreditAmountMinor = creditAmountMinor;
        CreditLimitMinor = creditLimitMinor;
    }

    /// <summary>Why the on-account sale was refused.</summary>
    public CreditRefusalReason Reason { get; }

    /// <summary>The customer's signed balance (milli) at refusal.</summary>
    public long CurrentBalanceMinor { get; }

    /// <summary>The on-account portion (milli) the sale would have added.</summary>
    public long CreditAmountMinor { get; }

    /// <summary>The customer's limit (milli) when <see cref="Reason"/> is <see cref="CreditRefusalReason.LimitExceeded"/>; otherwise <see langword="null"/>.</summary>
    public long? CreditLimitMinor { get; }

    /// <summary>Arabic message for the cashier UI layer.</summary>
    public string ArabicMessage => Reason == CreditRefusalReason.CreditNotAllowed
        ? "البيع بالأجل غير مسموح لهذا الزبون."
        : string.Format(
            CultureInfo.InvariantCulture,
            "تجاوز حدّ الائتمان: الرصيد الحالي {0} والمطلوب إضافته {1} والحدّ {2}.",
            CurrentBalanceMinor / 1000,
            CreditAmountMinor / 1000,
            CreditLimitMinor.GetValueOrDefault() / 1000);
}
