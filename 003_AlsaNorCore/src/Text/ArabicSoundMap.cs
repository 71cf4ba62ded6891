using System.Text;

namespace AlsaNor.Core.Text;

/// <summary>
/// ONE mapping from Arabic and Latin LETTERS to consonant SOUNDS, so a name typed one way
/// finds the same name stored in another spelling or script.
///
/// PURPOSE: a SEARCH KEY only — an index, never displayed or priced. Display stays as typed.
///
/// THE TABLE IS CONSONANTS. Vowels, separators and unknown letters produce no sound and
/// break a sound run; adjacent duplicate sounds collapse. UI/DB-free.
/// </summary>
public static class ArabicSoundMap
{
    /// <summary>
    /// The SOUND KEY: two searches are equivalent iff their keys are equal. Normalized first
    /// (lowercased, diacritic-folded), then one sound per consonant with adjacent duplicates collapsed.
    /// </summary>
    public static string SoundKey(string? text)
    {
        var normalized = ArabicTextNormalizer.Normalize(text);
        if (normalized.Length == 0) return string.Empty;

        // A sound run is broken by setting previous to '\0', so after a vowel the same sound can
        // be emitted again. For example, "bab" gives "BB", while "bb" gives "B".
        var key = new StringBuilder(normalized.Length + 4);
        char previous = '\0';

        for (var i = 0; i < normalized.Length; i++)
        {
            var ch = normalized[i];
            var next = i + 1 < normalized.Length ? normalized[i + 1] : '\0';

            // Digraphs first — ph/th/kh/gh/sh/ch read as ONE sound.
            if (next == 'h')
            {
                var digraph = Digraph(ch);
                if (digraph != '\0')
                {
                    Emit(key, ref previous, digraph);
                    // Skips the "h" so it is not emitted a second time as H.
                    i++;
                    continue;
                }
            }

            // Latin "c" before e/i/y is the "s" sound; every other Latin c is the "k" sound.
            if (ch == 'c')
            {
                // Only the following character is consulted; a trailing "c" sees '\0' and becomes
                // K.
                Emit(key, ref previous, next is 'e' or 'i' or 'y' ? 'S' : 'K');
                continue;
            }
            // Latin "x" is a K+S cluster, not one sound.
            if (ch == 'x')
            {
                // Both sounds go through Emit, so "xs" collapses to "KS" and "kx" to "KS".
                Emit(key, ref previous, 'K');
                Emit(key, ref previous, 'S');
                continue;
            }

            var sound = Sound(ch);
            if (sound == '\0')
            {
                previous = '\0';       // a vowel, separator or unknown letter breaks a sound run
                continue;
            }

            Emit(key, ref previous, sound);
        }

        return key.ToString();
    }

    private static void Emit(StringBuilder key, ref char previous, char sound)
    {
        if (sound == previous) return;
        key.Append(sound);
        previous = sound;
    }

    // The sound of a Latin letter followed by "h"; '\0' when the pair is not a digraph.
    private static char Digraph(char first) => first switch
    {
        'p' => 'F',
        't' => 'S',
        'k' => 'X',
        'g' => 'J',
        's' => 'C',
        'c' => 'K',
        _ => '\0',
    };

    private static char Sound(char c) => c switch
    {
        '\u0621' or '\u0627' or '\u0639' or '\u0648' or '\u064A' => '\0',   // alef-shapes, ain, waw, yaa
        'a' or 'e' or 'i' or 'o' or 'u' or 'w' or 'y' => '\0',             // the Latin vowels
        'b' or 'p' or '\u0628' or '\u067E' => 'B',        // b p ب پ
        't' or '\u062A' or '\u0637' => 'T',               // t ت ط
        's' or '\u062B' or '\u0633' or '\u0635' => 'S',   // s ث س ص
        'd' or '\u062F' or '\u0636' => 'D',               // d د ض
        'z' or '\u0630' or '\u0632' or '\u0638' or '\u0698' => 'Z',   // z ذ ز ظ ژ
        'k' or 'q' or '\u0642' or '\u0643' or '\u06A9' => 'K',        // k q ق ك ک
        'g' or 'j' or '\u062C' or '\u063A' or '\u0686' or '\u06AF' => 'J',  // g j ج غ چ گ
        'f' or 'v' or '\u0641' or '\u06A4' => 'F',        // f v ف ڤ
        '\u062E' => 'X',                                  // خ
        'h' or '\u062D' or '\u0647' => 'H',               // h ح ه
        '\u0634' => 'C',                                  // ش
        'm' or '\u0645' => 'M',                           // m م
        'n' or '\u0646' => 'N',                           // n ن
        'l' or '\u0644' or '\u06B5' => 'L',               // l ل ڵ
        'r' or '\u0631' or '\u0695' => 'R',               // r ر ڕ
        _ => '\0',
    };
}
