using System.Text;

namespace AlsaNor.Core.Text;

/// <summary>
/// Search folding for Arabic and Latin text: drops diacritics, tatweel and invisible format
/// characters, folds letter variants (alef forms, alef maksura, taa marbuta, hamza carriers)
/// and Arabic-Indic digits, lowercases Latin letters and strips their accents, and collapses
/// whitespace to single spaces with no leading or trailing space. UI/DB-free.
/// </summary>
public static class ArabicTextNormalizer
{
    private const char LatinFoldFirst = 'A';
    private const char LatinFoldLast = '\u024F';

    public static string Normalize(string? text)
    {
        // Whitespace-only input returns empty straight away, so SoundKey sees a zero-length
        // string.
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;

        var result = new StringBuilder(text.Length);
        // Starting as true drops leading whitespace; the flag also collapses runs of spaces into
        // one.
        var lastWasSpace = true;

        foreach (var original in text)
        {
            var folded = Fold(original);
            // A dropped character leaves lastWasSpace unchanged, so a word joined by ZWNJ or
            // tatweel stays as one word.
            if (folded == '\0') continue;

            // Whitespace is tested after folding, so format characters mapped to ' ' become word
            // breaks as well.
            if (char.IsWhiteSpace(folded))
            {
                if (!lastWasSpace)
                {
                    result.Append(' ');
                    lastWasSpace = true;
                }
            }
            else
            {
                result.Append(folded);
                lastWasSpace = false;
            }
        }

        // Only one trailing space can exist, because runs were already collapsed.
        if (result.Length > 0 && result[result.Length - 1] == ' ')
            result.Length--;

        return result.ToString();
    }

    // '\0' drops the character; ' ' turns it into a word break.
    private static char Fold(char c)
    {
        // The format checks run before the switch, so these code points never reach the letter
        // folds.
        if (IsWordInternalFormatCharacter(c)) return '\0';
        if (IsSpacedFormatCharacter(c)) return ' ';

        return c switch
        {
            >= LatinFoldFirst and <= LatinFoldLast => LatinBase(char.ToLowerInvariant(c)),
            '\u0640' => '\0',                                             // tatweel
            '\u0622' or '\u0623' or '\u0625' or '\u0671' => '\u0627',     // آ أ إ ٱ → ا
            '\u0649' => '\u064A',                                         // ى → ي
            '\u0629' => '\u0647',                                         // ة → ه
            '\u0624' => '\u0648',                                         // ؤ → و
            '\u0626' => '\u064A',                                         // ئ → ي
            >= '\u064B' and <= '\u0655' => '\0',                          // harakat, maddah and hamza marks
            '\u0670' => '\0',                                             // superscript alef
            >= '\u0660' and <= '\u0669' => (char)('0' + (c - '\u0660')),  // Arabic-Indic digits
            >= '\u06F0' and <= '\u06F9' => (char)('0' + (c - '\u06F0')),  // Extended Arabic-Indic digits
            _ => c,
        };
    }

    // Invisible format characters that sit between words: read as a space.
    private static bool IsSpacedFormatCharacter(char c)
        => c is (>= '\u0600' and <= '\u0605')
            or '\u061C' or '\u06DD' or '\u070F'
            or (>= '\u0890' and <= '\u0891')
            or '\u08E2' or '\u180E' or '\u200B'
            or (>= '\u200E' and <= '\u200F')
            or (>= '\u202A' and <= '\u202E')
            or (>= '\u2061' and <= '\u2064')
            or (>= '\u2066' and <= '\u206F')
            or '\uFEFF'
            or (>= '\uFFF9' and <= '\uFFFB');

    // Invisible format characters inside a word (soft hyphen, joiners): dropped.
    private static bool IsWordInternalFormatCharacter(char c)
        => c is '\u00AD' or '\u200C' or '\u200D' or '\u2060';

    private static char LatinBase(char lowercased) => lowercased switch
    {
        'à' or 'á' or 'â' or 'ã' or 'ä' or 'å' or 'ā' or 'ă' or 'ą' or 'ǎ' or 'ǟ' or 'ǻ' or 'ȁ' or 'ȃ' or 'ȧ' => 'a',
        'ç' or 'ć' or 'ĉ' or 'ċ' or 'č' => 'c',
        'ď' => 'd',
        'è' or 'é' or 'ê' or 'ë' or 'ē' or 'ĕ' or 'ė' or 'ę' or 'ě' or 'ȅ' or 'ȇ' or 'ȩ' => 'e',
        'ĝ' or 'ğ' or 'ġ' or 'ģ' or 'ǧ' or 'ǵ' => 'g',
        'ĥ' or 'ȟ' => 'h',
        'ì' or 'í' or 'î' or 'ï' or 'ĩ' or 'ī' or 'ĭ' or 'į' or 'İ' or 'ǐ' or 'ȉ' or 'ȋ' => 'i',
        'ĵ' or 'ǰ' => 'j',
        'ķ' or 'ǩ' => 'k',
        'ĺ' or 'ļ' or 'ľ' => 'l',
        'ñ' or 'ń' or 'ņ' or 'ň' or 'ǹ' => 'n',
        'ò' or 'ó' or 'ô' or 'õ' or 'ö' or 'ō' or 'ŏ' or 'ő' or 'ơ' or 'ǒ' or 'ǫ' or 'ǭ' or 'ȍ' or 'ȏ' or 'ȫ' or 'ȭ' or 'ȯ' or 'ȱ' => 'o',
        'ŕ' or 'ŗ' or 'ř' or 'ȑ' or 'ȓ' => 'r',
        'ś' or 'ŝ' or 'ş' or 'š' or 'ſ' or 'ș' => 's',
        'ţ' or 'ť' or 'ț' => 't',
        'ù' or 'ú' or 'û' or 'ü' or 'ũ' or 'ū' or 'ŭ' or 'ů' or 'ű' or 'ų' or 'ư' or 'ǔ' or 'ǖ' or 'ǘ' or 'ǚ' or 'ǜ' or 'ȕ' or 'ȗ' => 'u',
        'ŵ' => 'w',
        'ý' or 'ÿ' or 'ŷ' or 'ȳ' => 'y',
        'ź' or 'ż' or 'ž' => 'z',
        _ => lowercased,
    };
}
