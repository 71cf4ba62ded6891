namespace AlsaNor.Core;

/// <summary>Arabic-Indic digits as typed on an Arabic keyboard.</summary>
public static class ArabicDigits
{
    /// <summary>
    /// Folds Arabic-Indic (U+0660-0669) and Eastern Arabic-Indic (U+06F0-06F9) digits to ASCII.
    /// False for null; any other character passes through unchanged.
    /// </summary>
    public static bool TryFold(string? text, out string ascii)
    {
        if (text is null)
        {
            ascii = string.Empty;
            return false;
        }

        ascii = string.Create(text.Length, text, static (span, source) =>
        {
            for (var i = 0; i < source.Length; i++)
            {
                var c = source[i];
                span[i] = c switch
                {
                    >= '\u0660' and <= '\u0669' => (char)('0' + (c - '\u0660')),
                    >= '\u06F0' and <= '\u06F9' => (char)('0' + (c - '\u06F0')),
                    _ => c,
                };
            }
        });
        return true;
    }
}
