using System.Globalization;
using HarfBuzzSharp;
using SkiaSharp;
using SkiaSharp.HarfBuzz;
using Buffer = HarfBuzzSharp.Buffer;

namespace AlsaNor.Printing.Text;

/// <summary>
/// One line shaped for drawing: glyphs of the shaper's typeface in visual order, left to right, with their positions
/// relative to the line's left end on the baseline.
/// </summary>
public sealed class ShapedLine
{
    internal ShapedLine(ushort[] glyphIds, SKPoint[] positions, float width)
    {
        GlyphIds = glyphIds;
        Positions = positions;
        Width = width;
    }

    public ushort[] GlyphIds { get; }

    public SKPoint[] Positions { get; }

    /// <summary>The advance of the whole line.</summary>
    public float Width { get; }

    public bool IsEmpty => GlyphIds.Length == 0;
}

/// <summary>
/// Shapes a line of text with HarfBuzz: Arabic letters take their joining forms and ligatures, and a line that mixes
/// Arabic with digits or Latin is split into directional runs and put in visual order first (the Unicode bidirectional
/// algorithm for one paragraph with no explicit embeddings), so numbers and Latin words still read left to right.
/// </summary>
public sealed class ArabicTextShaper : IDisposable
{
    private readonly SKShaper _shaper;

    public ArabicTextShaper(SKTypeface typeface)
    {
        ArgumentNullException.ThrowIfNull(typeface);
        _shaper = new SKShaper(typeface);
    }

    public SKTypeface Typeface => _shaper.Typeface;

    /// <summary>
    /// Shapes <paramref name="text"/> at <paramref name="font"/>'s size.
    /// </summary>
    /// <param name="text">One line; line breaks are not laid out.</param>
    /// <param name="font">A font of <see cref="Typeface"/>.</param>
    /// <param name="rightToLeft">The paragraph direction: true for an Arabic line, which places runs from the right.</param>
    public ShapedLine ShapeLine(string text, SKFont font, bool rightToLeft)
    {
        ArgumentNullException.ThrowIfNull(font);
        if (string.IsNullOrEmpty(text))
        {
            return new ShapedLine([], [], 0f);
        }

        var glyphs = new List<ushort>(text.Length);
        var points = new List<SKPoint>(text.Length);
        var x = 0f;
        foreach (var run in Bidi.VisualRuns(text, rightToLeft))
        {
            using var buffer = new Buffer();
            buffer.AddUtf16(text.AsSpan(), run.Start, run.Length);
            buffer.Direction = run.IsRightToLeft ? Direction.RightToLeft : Direction.LeftToRight;
            buffer.GuessSegmentProperties();

            var result = _shaper.Shape(buffer, x, 0f, font);
            foreach (var codepoint in result.Codepoints)
            {
                glyphs.Add((ushort)codepoint);
            }

            points.AddRange(result.Points);
            x += result.Width;
        }

        return new ShapedLine([.. glyphs], [.. points], x);
    }

    public void Dispose() => _shaper.Dispose();

    /// <summary>A run of one direction, in the text's logical order.</summary>
    private readonly record struct Run(int Start, int Length, bool IsRightToLeft);

    /// <summary>
    /// Rules W1-W7, N1-N2, I1-I2, L1 and L2 of the Unicode bidirectional algorithm (UAX #9) for a single line with no
    /// embedding, override or isolate controls.
    /// </summary>
    private static class Bidi
    {
        private enum Kind { L, R, AL, EN, AN, ES, CS, ET, NSM, WS, ON }

        public static List<Run> VisualRuns(string text, bool rightToLeft)
        {
            var n = text.Length;
            var kinds = new Kind[n];
            for (var i = 0; i < n; i++)
            {
                kinds[i] = Classify(text[i]);
            }

            var sos = rightToLeft ? Kind.R : Kind.L;

            // W1: a mark takes the kind of what it sits on.
            for (var i = 0; i < n; i++)
            {
                if (kinds[i] == Kind.NSM)
                {
                    kinds[i] = i == 0 ? sos : kinds[i - 1];
                }
            }

            // W2: a European digit after Arabic letters is an Arabic number. W3: AL is R.
            var lastStrong = sos;
            for (var i = 0; i < n; i++)
            {
                if (kinds[i] is Kind.L or Kind.R or Kind.AL)
                {
                    lastStrong = kinds[i];
                }
                else if (kinds[i] == Kind.EN && lastStrong == Kind.AL)
                {
                    kinds[i] = Kind.AN;
                }
            }

            for (var i = 0; i < n; i++)
            {
                if (kinds[i] == Kind.AL)
                {
                    kinds[i] = Kind.R;
                }
            }

            // W4: one separator between two numbers of a kind joins them.
            for (var i = 1; i < n - 1; i++)
            {
                if (kinds[i] == Kind.ES && kinds[i - 1] == Kind.EN && kinds[i + 1] == Kind.EN)
                {
                    kinds[i] = Kind.EN;
                }
                else if (kinds[i] == Kind.CS && kinds[i - 1] == kinds[i + 1] && kinds[i - 1] is Kind.EN or Kind.AN)
                {
                    kinds[i] = kinds[i - 1];
                }
            }

            // W5: terminators next to a European number join it.
            for (var i = 0; i < n; i++)
            {
                if (kinds[i] != Kind.ET)
                {
                    continue;
                }

                var end = i;
                while (end < n && kinds[end] == Kind.ET)
                {
                    end++;
                }

                if ((i > 0 && kinds[i - 1] == Kind.EN) || (end < n && kinds[end] == Kind.EN))
                {
                    Array.Fill(kinds, Kind.EN, i, end - i);
                }

                i = end - 1;
            }

            // W6: what separators are left are neutral.
            for (var i = 0; i < n; i++)
            {
                if (kinds[i] is Kind.ES or Kind.CS or Kind.ET)
                {
                    kinds[i] = Kind.ON;
                }
            }

            // W7: a European number after Latin letters is Latin.
            lastStrong = sos;
            for (var i = 0; i < n; i++)
            {
                if (kinds[i] is Kind.L or Kind.R)
                {
                    lastStrong = kinds[i];
                }
                else if (kinds[i] == Kind.EN && lastStrong == Kind.L)
                {
                    kinds[i] = Kind.L;
                }
            }

            // N1, N2: neutrals between two of one direction take it (numbers count as R); others take the line's.
            for (var i = 0; i < n; i++)
            {
                if (kinds[i] is not (Kind.WS or Kind.ON))
                {
                    continue;
                }

                var end = i;
                while (end < n && kinds[end] is Kind.WS or Kind.ON)
                {
                    end++;
                }

                var before = i == 0 ? sos : Direction(kinds[i - 1]);
                var after = end == n ? sos : Direction(kinds[end]);
                var resolved = before == after ? before : sos;
                for (var j = i; j < end; j++)
                {
                    kinds[j] = resolved;
                }

                i = end - 1;
            }

            // I1, I2: levels from the paragraph level.
            var paragraphLevel = rightToLeft ? 1 : 0;
            var levels = new int[n];
            for (var i = 0; i < n; i++)
            {
                levels[i] = (paragraphLevel, kinds[i]) switch
                {
                    (0, Kind.R) => 1,
                    (0, Kind.AN or Kind.EN) => 2,
                    (1, Kind.L or Kind.EN or Kind.AN) => 2,
                    _ => paragraphLevel,
                };
            }

            // L1: trailing white space sits at the paragraph level.
            for (var i = n - 1; i >= 0 && char.IsWhiteSpace(text[i]); i--)
            {
                levels[i] = paragraphLevel;
            }

            var runs = new List<(Run Run, int Level)>();
            for (var i = 0; i < n;)
            {
                var end = i;
                while (end < n && levels[end] == levels[i])
                {
                    end++;
                }

                runs.Add((new Run(i, end - i, levels[i] % 2 == 1), levels[i]));
                i = end;
            }

            // L2: from the highest level down to the lowest odd one, reverse every stretch of runs at that level or
            // above. A run's own characters are put in order by shaping it in its direction.
            var highest = runs.Max(r => r.Level);
            var lowestOdd = runs.Where(r => r.Level % 2 == 1).Select(r => r.Level).DefaultIfEmpty(int.MaxValue).Min();
            for (var level = highest; level >= lowestOdd; level--)
            {
                for (var i = 0; i < runs.Count;)
                {
                    if (runs[i].Level < level)
                    {
                        i++;
                        continue;
                    }

                    var end = i;
                    while (end < runs.Count && runs[end].Level >= level)
                    {
                        end++;
                    }

                    runs.Reverse(i, end - i);
                    i = end;
                }
            }

            return runs.Select(r => r.Run).ToList();
        }

        private static Kind Direction(Kind kind) => kind == Kind.L ? Kind.L : Kind.R;

        private static Kind Classify(char c)
        {
            if (char.IsAsciiDigit(c) || c is >= '\u06F0' and <= '\u06F9')
            {
                return Kind.EN;
            }

            if (c is >= '\u0660' and <= '\u0669' or '\u066B' or '\u066C')
            {
                return Kind.AN;
            }

            switch (c)
            {
                case '+' or '-' or '\u2212':
                    return Kind.ES;
                case ',' or '.' or '/' or ':' or '\u00A0' or '\u060C':
                    return Kind.CS;
                case '#' or '$' or '%' or '\u00B0' or '\u066A' or '\u2030':
                    return Kind.ET;
            }

            var category = char.GetUnicodeCategory(c);
            if (category is UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark)
            {
                return Kind.NSM;
            }

            if (c is >= '\u0590' and <= '\u05FF')
            {
                return Kind.R;
            }

            if (c is >= '\u0600' and <= '\u07BF' or >= '\u0860' and <= '\u08FF' or >= '\uFB50' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFF')
            {
                return Kind.AL;
            }

            if (char.IsWhiteSpace(c))
            {
                return Kind.WS;
            }

            return char.IsLetter(c) ? Kind.L : Kind.ON;
        }
    }
}
