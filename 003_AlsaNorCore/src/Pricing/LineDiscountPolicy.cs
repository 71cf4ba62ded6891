using System.Globalization;

namespace AlsaNor.Core.Pricing;

/// <summary>
/// Policy for the per-line discount ceiling: the largest percentage a cashier may knock off a
/// single sale line without being warned. A WARNING, never a gate: the settings row stores the
/// PERCENTAGE ceiling, and the UI may show the warning but nothing here blocks.
///
/// The percentage is stored as plain text in the catalogue settings table ('1','2',...,'100'),
/// like the <c>pricing.default_margin_percent</c> policy: the absent fallback is "no ceiling".
/// A stored zero deliberately reads as no ceiling too -- a 0% ceiling would warn on every line
/// and teach the operator to ignore warnings; turning the warning off is done by clearing the row.
/// </summary>
public static class LineDiscountPolicy
{
    /// <summary>
    /// The <c>sale.max_discount_percent</c> catalogue key. The stored text is handed to
    /// <see cref="ParseCeilingPercent"/>, so the key has exactly one owner.
    /// </summary>
    public const string CeilingSettingKey = "sale.max_discount_percent";

    /// <summary>
    /// "No ceiling" marker: the fallback and the stored form of an unset or cleared row. Also the
    /// value a shop writes when it wants the warning off entirely.
    /// </summary>
    public const int NoCeiling = 0;

    /// <summary>Upper bound, mirroring <see cref="MarginPricing.MaxMarginPercent"/>'s structure:
    /// a "ceiling" above the whole line amount is not a ceiling, it is a typo.</summary>
    public const int MaxCeilingPercent = 100;

    /// <summary>
    /// Parses a stored ceiling into whole percent. Missing, not a number, at most zero, or above
    /// 100 all mean <see cref="NoCeiling"/>.
    /// </summary>
    public static int ParseCeilingPercent(string? stored)
    {
        // NumberStyles.None refuses a sign, spaces inside the digits, a decimal point and
        // thousands separators, so "-5", "2.5" and "1,000" all fall back to no ceiling; only the
        // outer whitespace removed by Trim is tolerated.
        return int.TryParse(stored?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var percent)
            && percent > 0
            && percent <= MaxCeilingPercent
            ? percent
            : NoCeiling;
    }

    /// <summary>
    /// The LARGEST number of discount milli that does NOT warn for a line this amount, under this
    /// ceiling; null when the ceiling is off (<see cref="NoCeiling"/>, or a percentage outside
    /// 1..100 that would not have parsed -- accepting one here keeps the guard total). Integer
    /// division biased DOWN, so a discount exactly AT the boundary is quiet and only a discount
    /// strictly above it warns.
    ///
    /// The line amount is what the discount was computed against: the GROSS line amount before
    /// the discount. The checked arithmetic keeps a huge line from wrapping into a negative bound
    /// that warns on every discount.
    /// </summary>
    public static long? LargestQuietDiscount(long lineAmountMinor, int ceilingPercent)
    {
        // A negative line amount would give a negative bound and warn on any discount, so it is
        // refused here rather than read as a ceiling.
        ArgumentOutOfRangeException.ThrowIfNegative(lineAmountMinor);
        // Worked example: a 12,345 milli line under a 10% ceiling gives 123,450 / 100 = 1,234, so
        // a 1,234 discount is quiet and 1,235 warns.
        return ceilingPercent <= NoCeiling || ceilingPercent > MaxCeilingPercent
            ? null
            : checked(lineAmountMinor * ceilingPercent) / 100;
    }

    /// <summary>
    /// Whether a line's discount exceeds the ceiling -- the sale view's "does this warning fire"
    /// predicate. Not a gate: the caller decides what (if anything) to show. A switched-off
    /// ceiling never fires.
    /// </summary>
    public static bool ExceedsCeiling(long lineAmountMinor, long discountMinor, int ceilingPercent)
        => LargestQuietDiscount(lineAmountMinor, ceilingPercent) is { } quiet && discountMinor > quiet;

    /// <summary>
    /// The warning line the sale view prints, in Arabic. Callers gate on
    /// <see cref="ExceedsCeiling"/> with the SAME discount and ceiling; this only words it.
    /// </summary>
    public static string WarningAr(long lineAmountMinor, long discountMinor, int ceilingPercent)
    {
        // A zero-amount line has no base to divide by, so any discount on it is worded as 100%.
        // Otherwise the percent truncates toward zero: a 1,599 discount on a 10,000 line prints
        // 15, even though it can exceed a 15% ceiling.
        var percent = lineAmountMinor == 0L ? 100L : checked(discountMinor * 100) / lineAmountMinor;
        return string.Create(
            CultureInfo.InvariantCulture,
            $"تنبيه: هذا خصم {percent}٪ من مبلغ السطر، وحدّ الخصم المضبوط {ceilingPercent}٪.");
    }
}
