using System.Globalization;

namespace AlsaNor.Core.Scanning;

/// <summary>
/// Decodes a GS1 element string into the application identifiers this
/// system reads: GTIN (01), expiry (17), production date (11, checked and
/// dropped), lot (10), serial (21) and a count (30).
///
/// <para>The raw code is kept exactly as it arrived, separators included.
/// Anything that does not decode cleanly comes back as a plain code.</para>
///
/// <para>The bracketed human form <c>(01)GTIN(17)YYMMDD</c> is not decoded:
/// the brackets make it a plain code.</para>
/// </summary>
public static class Gs1Parser
{
    /// <summary>
    /// GS1 ends a variable-length element with this character, which is what lets a fixed field
    /// follow a lot or serial.
    /// </summary>
    public const char GroupSeparator = '\u001D';

    /// <summary>Longest lot or serial a GS1 element string may carry.</summary>
    private const int MaxLotOrSerialLength = 20;
    private const int MaxCountLength = 8;

    /// <summary>
    /// Only the first matching identifier is removed, so a code carrying two prefixes keeps the
    /// second one and fails to decode.
    /// </summary>
    private static readonly string[] Gs1SymbologyIdentifiers = ["]d2", "]C1", "]e0", "]Q3"];

    public static ScannedCode Parse(string raw)
    {
        ArgumentNullException.ThrowIfNull(raw);

        // The span is trimmed and sliced while parsing, but every ScannedCode built here keeps the
        // untouched raw string.
        var span = raw.AsSpan();

        // A reader that knows its symbology may send an identifier first.
        foreach (var identifier in Gs1SymbologyIdentifiers)
        {
            if (span.StartsWith(identifier.AsSpan(), StringComparison.Ordinal))
            {
                span = span[identifier.Length..];
                break;
            }
        }

        // GS1-128 allows the code to open with the same separator it uses
        // between elements.
        while (span.Length > 0 && span[0] == GroupSeparator)
        {
            span = span[1..];
        }

        string? gtin = null, expiry = null, lot = null, serial = null;
        long? count = null;
        var sawSweptChange = false;

        var i = 0;
        // Each pass reads a two-character AI and then its data, so a single trailing character
        // leaves the loop and is refused below.
        while (i + 2 <= span.Length)
        {
            var ai = span.Slice(i, 2);
            i += 2;

            if (ai.SequenceEqual("01".AsSpan()))
            {
                // A repeated AI makes the whole code plain, never letting the later value
                // overwrite the earlier one.
                if (gtin is not null || !TryTakeFixedDigits(span, ref i, 14, out gtin))
                {
                    return ScannedCode.Plain(raw);
                }
            }
            else if (ai.SequenceEqual("17".AsSpan()))
            {
                // A well-formed six-digit field with month 13 or day 32 is refused like a short
                // field, not kept as an undated GTIN.
                if (expiry is not null || !TryTakeFixedDigits(span, ref i, 6, out var yymmdd)
                    || !TryConvertGs1Date(yymmdd, out expiry))
                {
                    return ScannedCode.Plain(raw);
                }
            }
            else if (ai.SequenceEqual("11".AsSpan()))
            {
                // Production date. Nothing reads it, but it must be a valid
                // six-digit date so that the AIs after it stay in phase.
                if (sawSweptChange || !TryTakeFixedDigits(span, ref i, 6, out var made)
                    || !TryConvertGs1Date(made, out _))
                {
                    return ScannedCode.Plain(raw);
                }
                // The production date is only tracked for its duplicate check; no field of
                // ScannedCode receives it.
                sawSweptChange = true;
            }
            else if (ai.SequenceEqual("10".AsSpan()))
            {
                if (lot is not null || !TryTakeVariable(span, ref i, MaxLotOrSerialLength, out lot))
                {
                    return ScannedCode.Plain(raw);
                }
            }
            else if (ai.SequenceEqual("21".AsSpan()))
            {
                if (serial is not null || !TryTakeVariable(span, ref i, MaxLotOrSerialLength, out serial))
                {
                    return ScannedCode.Plain(raw);
                }
            }
            else if (ai.SequenceEqual("30".AsSpan()))
            {
                // NumberStyles.None refuses signs and spaces, and the eight-digit cap keeps the
                // value far below long's range.
                if (count is not null || !TryTakeVariable(span, ref i, MaxCountLength, out var digits)
                    || !long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed))
                {
                    return ScannedCode.Plain(raw);
                }
                count = parsed;
            }
            else
            {
                // Not an AI this system reads. The whole code is refused, not
                // just the unknown pair: its length is unknown, so parsing on
                // would read every following AI out of phase. The string is
                // captured as a plain code instead.
                return ScannedCode.Plain(raw);
            }
        }

        // The loop stops with fewer than two characters left; one leftover character lands here
        // and makes the code plain.
        if (i != span.Length)
        {
            return ScannedCode.Plain(raw);
        }

        var decoded = new ScannedCode(raw, gtin, expiry, lot, serial, count);
        // A code holding only a count is not reported as GS1, so a bare "30" element comes back
        // plain.
        return decoded.IsGs1 ? decoded : ScannedCode.Plain(raw);
    }

    private static bool TryTakeFixedDigits(ReadOnlySpan<char> span, ref int i, int length, out string value)
    {
        value = string.Empty;

        // Bounds are checked before slicing, so a short field returns false rather than throwing.
        if (i + length > span.Length)
        {
            return false;
        }

        var field = span.Slice(i, length);
        foreach (var ch in field)
        {
            if (ch < '0' || ch > '9')
            {
                return false;
            }
        }

        value = field.ToString();
        i += length;
        return true;
    }

    private static bool TryTakeVariable(ReadOnlySpan<char> span, ref int i, int maxLength, out string value)
    {
        value = string.Empty;

        var start = i;
        while (i < span.Length && span[i] != GroupSeparator)
        {
            // The cap is checked before taking the next character: exactly maxLength characters
            // pass, one more is refused.
            if (i - start == maxLength)
            {
                return false;
            }
            i++;
        }

        // An AI directly followed by a separator or by the end carries an empty value and is
        // refused.
        if (i == start)
        {
            return false;
        }

        value = span.Slice(start, i - start).ToString();

        // The end of the input also ends a variable field, so the last element needs no trailing
        // separator.
        if (i < span.Length && span[i] == GroupSeparator)
        {
            i++; // The element string's own ending.
        }

        return true;
    }

    /// <summary>
    /// Converts YYMMDD to ISO yyyy-MM-dd.
    ///
    /// <para>The year is always read as 20YY. Day 00 means the last day of
    /// the month.</para>
    /// </summary>
    private static bool TryConvertGs1Date(string yymmdd, out string? isoDate)
    {
        isoDate = null;

        // Safe to parse without TryParse: callers pass only six digits already checked by
        // TryTakeFixedDigits.
        var yy = int.Parse(yymmdd.AsSpan(0, 2), NumberStyles.None, CultureInfo.InvariantCulture);
        var month = int.Parse(yymmdd.AsSpan(2, 2), NumberStyles.None, CultureInfo.InvariantCulture);
        var day = int.Parse(yymmdd.AsSpan(4, 2), NumberStyles.None, CultureInfo.InvariantCulture);

        if (month is < 1 or > 12)
        {
            return false;
        }

        var year = 2000 + yy;

        if (day == 0)
        {
            // Day 00 skips the day-range check; for example 250200 gives the last day of February
            // 2025.
            isoDate = Time.BusinessCalendar.LastDayOfMonth(year, month);
            return true;
        }

        // Validates day 31 in a 30-day month, and 29 February against the real year, e.g. 240229
        // passes and 250229 fails.
        if (day > DateTime.DaysInMonth(year, month))
        {
            return false;
        }

        isoDate = new DateOnly(year, month, day).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return true;
    }
}
