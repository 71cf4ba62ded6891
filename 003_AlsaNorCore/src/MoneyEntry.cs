using System.Globalization;

namespace AlsaNor.Core;

/// <summary>Reads money typed by hand.</summary>
public static class MoneyEntry
{
    /// <summary>
    /// Reads a whole number of dinars (Arabic-Indic digits and thousands separators allowed) and
    /// returns it in minor units (milli). A fraction or fils are refused rather than rounded.
    /// </summary>
    public static bool TryParseWholeDinars(string? text, out long minor)
    {
        minor = 0;
        if (!ArabicDigits.TryFold(text, out var ascii))
        {
            return false;
        }

        ascii = ascii.Trim().Replace(",", string.Empty).Replace("٬", string.Empty);
        if (!long.TryParse(ascii, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var dinars))
        {
            return false;
        }

        try
        {
            minor = checked(dinars * Money.MilliPerMajor);
            return true;
        }
        catch (OverflowException)
        {
            return false;
        }
    }
}
