using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using static AlsaNor.Core.ArabicDigits;

namespace AlsaNor.Core;

/// <summary>
/// Strength precision — as a medicine's label reads, including fractions of a unit (0.5 mg/ml).
/// Stored as an integer count of THOUSANDTHS so nothing floats; 0 means "not recorded".
/// </summary>
public static class StrengthScale
{
    /// <summary>Thousandths per whole unit (0.25 mg = 250).</summary>
    public const long Scale = 1000;

    /// <summary>
    /// Parse a strength. "0.5" reads as 0.5, "10" as 10; empty is rejected. A comma or a fourth
    /// decimal place (0.0005) is rejected rather than silently rounded, because the number is shown
    /// back to the cashier and goes on the patient's label.
    /// </summary>
    public static bool TryParse(string? text, out long scaled)
    {
        scaled = 0;
        // Null and surrounding whitespace are treated as empty, and empty is rejected rather than
        // read as zero.
        var source = (text ?? string.Empty).Trim();
        if (source.Length == 0) return false;

        // InvariantCulture on purpose: a locale whose decimal separator is "," must not quietly turn "0.5" into 5.
        if (!decimal.TryParse(source, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value)
            || value < 0)
            return false;

        // Multiplying by 1000 turns three decimal places into a whole number; "0.25" becomes
        // 250.000, which truncates to itself and is accepted.
        var thousandths = value * Scale;
        if (thousandths != decimal.Truncate(thousandths)) return false; // 0.0005: reject, don't round
        // A decimal can exceed long range, so this check keeps the cast below from throwing;
        // "value < 0" was already rejected, so only the upper bound matters.
        if (thousandths > long.MaxValue) return false;

        scaled = (long)thousandths;
        return true;
    }

    /// <summary>
    /// How a cashier reads the value beside "قوة الدواء". 500000 -> "500", 250 -> "0.25", 0 -> "".
    /// </summary>
    public static string Format(long scaled)
    {
        // Zero is the "not recorded" marker and shows as blank; negative values also show blank
        // rather than a minus sign.
        if (scaled <= 0) return string.Empty;

        var whole = scaled / Scale;
        var fraction = scaled % Scale;
        if (fraction == 0) return whole.ToString(CultureInfo.InvariantCulture);

        // The fraction is padded to three digits before trailing zeros are trimmed, so 50 reads as
        // "05" (giving "0.05") and not "5". 1250 becomes "1.25".
        var padded = fraction.ToString("000", CultureInfo.InvariantCulture).TrimEnd('0');
        return string.Create(CultureInfo.InvariantCulture, $"{whole}.{padded}");
    }

    /// <summary>"10 mg". Empty when the strength is not recorded — a blank edit field round-trips as such.</summary>
    public static string Describe(long scaled, string unit)
    {
        var number = Format(scaled);
        // Only the unit is trimmed; a null unit still yields "10 " with a trailing space.
        return number.Length == 0 ? string.Empty : $"{number} {(unit ?? string.Empty).Trim()}";
    }

    /// <summary>
    /// The strength units the cashier is offered. A dropdown rather than free text because the unit
    /// is what makes two rows distinct in search — free text gives "10 mg" and "10mg" two spellings.
    /// </summary>
    public static readonly string[] Units = ["mg", "mcg", "g", "ml", "IU", "%"];

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "MG" or "iu" are not known units.
    /// </summary>
    public static bool IsKnownUnit([NotNullWhen(true)] string? unit)
        => unit is not null && Array.IndexOf(Units, unit) >= 0;
}

/// <summary>
/// Parsing of an item's unit cost. Pure — no UI types, no DB — so it is unit-testable headlessly.
/// Everything in and out is integer units (no floats on money).
/// </summary>
public static class UnitCostEntry
{
    /// <summary>
    /// Parse a cost given as a whole number of MILLI units. Arabic digits are folded first;
    /// signs, separators, spaces and decimals are rejected.
    /// </summary>
    public static bool TryParseMilli(string? text, out long milli)
    {
        // NumberStyles.None accepts digits only, so a sign, a grouping separator or a decimal
        // point in the folded text fails the parse. An overflowing value fails too, and milli then
        // stays 0.
        milli = 0;
        return ArabicDigits.TryFold(text, out var ascii)
               && long.TryParse(ascii, NumberStyles.None, CultureInfo.InvariantCulture, out milli);
    }
}
