using System.Globalization;

namespace AlsaNor.Core.Pricing;

/// <summary>
/// A maximum invoice-discount percent, read from settings, and the checks
/// and warnings built on it.
/// </summary>
public static class InvoiceDiscountPolicy
{
    /// <summary>
    /// Settings key the ceiling is stored under.
    /// </summary>
    public const string CeilingSettingKey = "sale.max_invoice_discount_percent";

    /// <summary>
    /// What a blank, a zero and every kind of nonsense means: no ceiling.
    /// </summary>
    public const int NoCeiling = 0;

    /// <summary>
    /// The largest ceiling accepted.
    /// </summary>
    public const int MaxCeilingPercent = 100;

    /// <summary>
    /// Warning that the discount sells the invoice below cost.
    /// </summary>
    public const string BelowCostWarningAr = "تنبيه: بهذا الخصم تُباع الفاتورة تحت الكلفة.";

    /// <summary>
    /// Reads the stored ceiling. A value that is not a whole number from 1
    /// to <see cref="MaxCeilingPercent"/> disables the ceiling rather than
    /// failing the sale screen.
    /// </summary>
    public static int ParseCeilingPercent(string? stored)
    {
        // Trim lets " 15 " pass; NumberStyles.Integer accepts a sign, but a negative still falls
        // to NoCeiling.
        return int.TryParse(
                
                stored?.Trim(),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var value)
            && value is > 0 and <= MaxCeilingPercent
            ? value
            : NoCeiling;
    }

    /// <summary>
    /// The largest discount the ceiling allows on this invoice, in minor
    /// units and truncated; null when there is no ceiling.
    /// </summary>
    public static long? LargestQuietDiscount(long invoiceAmountMinor, int ceilingPercent)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(invoiceAmountMinor);
        // For example a 1,999 invoice at 10% gives 199, truncated; checked makes an overflowing
        // product throw instead of wrapping.
        return ceilingPercent <= NoCeiling
            ? null
            : checked(invoiceAmountMinor * ceilingPercent) / 100;
    }

    /// <summary>
    /// Strictly greater. A discount of exactly the ceiling IS the maximum
    /// and is allowed without a warning.
    /// </summary>
    public static bool ExceedsCeiling(long invoiceAmountMinor, long discountMinor, int ceilingPercent)
    {
        // With no ceiling the pattern fails, so nothing ever exceeds it.
        return LargestQuietDiscount(invoiceAmountMinor, ceilingPercent) is { } ceiling
            && discountMinor > ceiling;
    }

    /// <summary>
    /// The warning naming the discount's percent of the invoice and the
    /// configured ceiling.
    /// </summary>
    public static string WarningAr(long invoiceAmountMinor, long discountMinor, int ceilingPercent)
    {
        // A zero invoice is reported as 100% to avoid dividing by zero; otherwise the percent is
        // truncated, so 1,050 of 10,000 shows 10%.
        var discountPercent = invoiceAmountMinor == 0
            ? 100
            : checked(discountMinor * 100) / invoiceAmountMinor;
        return FormattableString.Invariant(
            $"تنبيه: هذا خصم {discountPercent}٪ من إجمالي الفاتورة، وحدّ الخصم المضبوط {ceilingPercent}٪.");
    }
}
