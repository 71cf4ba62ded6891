using System.Globalization;

namespace AlsaNor.Core;

/// <summary>
/// Thrown when a cash sale's residual rounds to nothing: the needed cash is positive but below
/// one cash rounding step, so there is no physical note that can settle it. The sale is REFUSED
/// rather than settled at zero tender; other payment methods can still settle the amount.
/// </summary>
public sealed class CashBelowSmallestNoteException : Exception
{
    /// <summary>
    /// The residual and step are kept raw for callers; the Arabic message divides them by 1,000, so
    /// fractional major units are truncated there.
    /// </summary>
    public CashBelowSmallestNoteException(long cashResidualMinor, long cashRoundingStepMinor)
        : base(string.Format(
            CultureInfo.InvariantCulture,
            "A cash residual of {0} is smaller than the smallest note of {1} and rounds to nothing.",
            cashResidualMinor,
            cashRoundingStepMinor))
    {
        CashResidualMinor = cashResidualMinor;
        CashRoundingStepMinor = cashRoundingStepMinor;
    }

    /// <summary>The needed cash before rounding (0 &lt; residual &lt; <see cref="CashRoundingStepMinor"/>).</summary>
    public long CashResidualMinor { get; }

    /// <summary>The tenant's <c>tenant.cash_rounding_step</c> -- the smallest note.</summary>
    public long CashRoundingStepMinor { get; }

    /// <summary>Arabic message for the cashier UI layer.</summary>
    public string ArabicMessage => string.Format(
        CultureInfo.InvariantCulture,
        "المبلغ النقدي المطلوب {0} دينار وهو دون أصغر ورقة نقدية ({1} دينار)، فلا يمكن استلامه ولا إعادة الباقي. راجع سعر الصنف أو حوّل الدفع إلى البطاقة.",
        CashResidualMinor / 1000,
        CashRoundingStepMinor / 1000);
}
