namespace AlsaNor.Core.Import;

using System.Text;

/// <summary>
/// Reading whole money figures off a scanned invoice. Digits may be grouped by commas,
/// apostrophes, spaces or the Arabic thousands separator, and may be written in Arabic-Indic numerals.
/// </summary>
public static class ScannedNumber
{
    /// <summary>
    /// Grouping characters a figure may carry: comma, two apostrophe forms, space, no-break space,
    /// narrow no-break space and the Arabic thousands separator.
    /// </summary>
    private const string Separators = ",'’ \u00a0\u202f٬";

    /// <summary>
    /// A whole figure with its grouping separators removed. Any character that is neither a digit
    /// nor a separator refuses the text.
    /// </summary>
    public static bool TryParseWhole(string? text, out long value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        // Arabic-Indic numerals are folded to ASCII first, so the digit test below sees only ASCII
        // digits.
        var folded = ArabicDigits.TryFold(text, out var replaced) ? replaced : text;
        var digits = new StringBuilder(folded.Length);
        foreach (var c in folded)
        {
            if (char.IsAsciiDigit(c))
            {
                digits.Append(c);
            }
            else if (!Separators.Contains(c))
            {
                return false;
            }
        }
        // Eighteen digits always fit in a long, so the parse cannot overflow; a text of separators
        // alone has no digits and is refused.
        return digits.Length > 0 && digits.Length <= 18
            && long.TryParse(digits.ToString(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out value);
    }
}

/// <summary>
/// Figures a scan may read two ways: as printed, or with its separated groups in reverse order.
/// Which one is right is decided by the arithmetic of the row, not by the cell alone.
/// </summary>
public static class ScannedNumberReadings
{
    /// <summary>
    /// The reading as written and, when the text is grouped and joining its groups in reverse
    /// order gives a different figure, that reading as well.
    /// </summary>
    public static IReadOnlyList<long> Candidates(string? text)
    {
        if (!ScannedNumber.TryParseWhole(text, out var read))
        {
            return [];
        }
        // The split uses the same characters as the separator set, so each part is one printed
        // group.
        var parts = text!.Split([',', '\'', '’', ' ', '\u00a0', '\u202f', '٬'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length < 2)
        {
            return [read];
        }
        // For "1,250" the groups reversed read 2501, a second candidate; "5,5" reverses to itself
        // and is dropped as a duplicate.
        if (!ScannedNumber.TryParseWhole(string.Concat(parts.Reverse()), out var offered) || offered == read)
        {
            return [read];
        }
        return [read, offered];
    }

    /// <summary>
    /// The three cells of one row — quantity, unit price, money — arbitrated together: the one
    /// reading of each whose arithmetic is EXACT (unit price x quantity = money), and nothing
    /// when that is not unique.
    ///
    /// Near misses are not accepted: only an exact identity resolves a row.
    /// </summary>
    public static bool TryResolveRow(string? qtyText, string? priceText, string? totalText,
        out long qty, out long price, out long total)
    {
        qty = price = total = 0;
        var quantities = Candidates(qtyText);
        var prices = Candidates(priceText);
        var totals = Candidates(totalText);
        var exact = new List<(long q, long p, long t)>();
        foreach (var q in quantities)
        {
            foreach (var p in prices)
            {
                foreach (var t in totals)
                {
                    // A zero quantity is never accepted, otherwise 0 x price = 0 would match any
                    // price against a zero total.
                    if (q > 0 && q * p == t)
                    {
                        exact.Add((q, p, t));
                    }
                }
            }
        }
        // Two readings that both close leave the row ambiguous, so it is refused rather than
        // guessed.
        if (exact.Count != 1)
        {
            return false;
        }
        (qty, price, total) = exact[0];
        return true;
    }
}
