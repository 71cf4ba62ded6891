namespace AlsaNor.Printing.Barcodes;

/// <summary>
/// A Code 128 symbol as module widths: start, data, check and stop characters, bars and spaces alternating, starting with
/// a bar.
/// </summary>
public sealed class Code128Symbol
{
    internal Code128Symbol(int[] widths)
    {
        Widths = widths;
        TotalModules = widths.Sum();
    }

    /// <summary>Module counts, alternating dark and light, starting dark.</summary>
    public IReadOnlyList<int> Widths { get; }

    /// <summary>The symbol's width in modules, without quiet zones.</summary>
    public int TotalModules { get; }
}

/// <summary>
/// Encodes text as Code 128: runs of digits in code set C, two to a character, everything else in code set B (printable
/// ASCII).
/// </summary>
public static class Code128
{
    private const int StartB = 104;
    private const int StartC = 105;
    private const int Stop = 106;

    /// <summary>The switch to code set C, in code set B.</summary>
    private const int CodeC = 99;

    /// <summary>The switch to code set B, in code set C.</summary>
    private const int CodeB = 100;

    /// <summary>Bar and space widths of the symbol characters 0..106; each sums to 11 modules, the stop to 13.</summary>
    private static readonly string[] Patterns =
    [
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112",
    ];

    /// <exception cref="ArgumentException"><paramref name="data"/> is empty or holds a character outside printable ASCII.</exception>
    public static Code128Symbol Encode(string data)
    {
        ArgumentException.ThrowIfNullOrEmpty(data);

        var values = new List<int>(data.Length + 3);
        int? codeSet = null;
        var i = 0;
        while (i < data.Length)
        {
            // Digits go two to a symbol character in code set C when there are at least four of them in a row, or
            // when the whole code is an even run of digits.
            var run = DigitRunAt(data, i);
            var pairs = run >= 4 || (i == 0 && run == data.Length && run % 2 == 0) ? run / 2 : 0;
            if (pairs > 0)
            {
                if (codeSet != StartC)
                {
                    values.Add(codeSet is null ? StartC : CodeC);
                    codeSet = StartC;
                }

                for (var pair = 0; pair < pairs; pair++, i += 2)
                {
                    values.Add(((data[i] - '0') * 10) + (data[i + 1] - '0'));
                }

                continue;
            }

            var c = data[i];
            if (c < ' ' || c > '~')
            {
                throw new ArgumentException(
                    $"Code 128 code set B holds printable ASCII only; '{c}' (U+{(int)c:X4}) cannot be encoded.",
                    nameof(data));
            }

            if (codeSet != StartB)
            {
                values.Add(codeSet is null ? StartB : CodeB);
                codeSet = StartB;
            }

            values.Add(c - ' ');
            i++;
        }

        // The check character: the start value plus each data value times its position, modulo 103.
        var sum = values[0];
        for (var position = 1; position < values.Count; position++)
        {
            sum += values[position] * position;
        }

        values.Add(sum % 103);
        values.Add(Stop);

        var widths = new List<int>(values.Count * 6 + 1);
        foreach (var value in values)
        {
            foreach (var digit in Patterns[value])
            {
                widths.Add(digit - '0');
            }
        }

        return new Code128Symbol([.. widths]);
    }

    private static int DigitRunAt(string data, int start)
    {
        var end = start;
        while (end < data.Length && char.IsAsciiDigit(data[end]))
        {
            end++;
        }

        return end - start;
    }
}

/// <summary>
/// Picks the module width, in whole dots, a symbol is printed at on a head.
/// </summary>
public static class Code128Sizing
{
    /// <summary>Blank modules kept at each end of the symbol, as the renderer draws them.</summary>
    public const int QuietZoneModules = 10;

    /// <summary>The narrowest module scanners read reliably off a thermal head: 2 dots, 0.25 mm at 8 dots/mm.</summary>
    public const int MinModuleDots = 2;

    /// <summary>Past 4 dots a symbol only grows without reading any better.</summary>
    public const int MaxModuleDots = 4;

    /// <summary>
    /// The widest module, up to <see cref="MaxModuleDots"/>, at which the symbol and both quiet zones fit in
    /// <paramref name="widthDots"/>; null when even <see cref="MinModuleDots"/> does not fit.
    /// </summary>
    public static int? TryFit(Code128Symbol symbol, int widthDots)
    {
        ArgumentNullException.ThrowIfNull(symbol);

        var module = Math.Min(MaxModuleDots, widthDots / (symbol.TotalModules + (2 * QuietZoneModules)));
        return module >= MinModuleDots ? module : null;
    }
}
