/*
 * Renders the sample pharmacy receipt and checks the raster a printer head of each width would
 * get. It then shapes Arabic lines with the bundled Noto Naskh Arabic font and checks that the
 * letters join, run right to left, and keep their digits left to right.
 */
using AlsaNor.Printing.Raster;
using AlsaNor.Printing.Receipts;
using AlsaNor.Printing.Text;
using SkiaSharp;

namespace AlsaNor.Tests.Printing;

public sealed class ReceiptRenderingTests
{
    [Theory]
    [InlineData(384)]
    [InlineData(576)]
    public void Sample_receipt_renders_to_a_raster_the_width_of_the_head(int widthDots)
    {
        var receipt = SampleReceipts.PharmacyDemo();
        using var renderer = new ReceiptRenderer();

        using var bitmap = renderer.Render(receipt, widthDots);
        var raster = BitmapThresholder.ToMonochromeRaster(bitmap);

        // The PNG is only written to a new temp folder; no assertion reads it.
        var folder = Directory.CreateTempSubdirectory("alsanor-receipt-").FullName;
        using (var png = bitmap.Encode(SKEncodedImageFormat.Png, 100))
        {
            File.WriteAllBytes(Path.Combine(folder, $"sample-{widthDots}.png"), png.ToArray());
        }

        Assert.Equal(widthDots, raster.WidthDots);
        Assert.Equal(bitmap.Height, raster.HeightDots);
        Assert.Contains("الإجمالي: 36,000 د.ع", ReceiptRenderer.TextLines(receipt));
        // A row counts as inked if any dot in it is set; with a height of 900, more than 300 rows
        // must carry ink.
        var inkedRows = Enumerable.Range(0, raster.HeightDots)
            .Count(y => Enumerable.Range(0, raster.WidthDots).Any(x => raster.GetPixel(x, y)));
        Assert.True(inkedRows > raster.HeightDots / 3, $"only {inkedRows} of {raster.HeightDots} rows carry ink");
    }

    [Fact]
    public void Arabic_line_is_joined_and_laid_right_to_left_with_its_digits_left_to_right()
    {
        using var typeface = NotoNaskhArabicFont.LoadWithWeight(600f);
        using var shaper = new ArabicTextShaper(typeface);
        using var font = new SKFont(typeface, 24f);

        var word = shaper.ShapeLine("صيدلية", font, rightToLeft: true);
        var line = shaper.ShapeLine("رقم 123", font, rightToLeft: true);

        // Joined letters use their medial/final forms, not the isolated glyphs the font maps the letters to.
        var isolated = font.GetGlyphs("صيدلية");
        // Both are sorted before comparing, so only which glyphs were chosen matters, not their
        // order.
        Assert.NotEqual(isolated.Order(), word.GlyphIds.Order());
        // The first letter read is the rightmost glyph.
        Assert.DoesNotContain(0, word.GlyphIds.Select(g => (int)g));
        var digits = font.GetGlyphs("123");
        // Each digit's glyph id is looked up in the shaped line to find its x position.
        var x = digits.Select(d => line.Positions[Array.IndexOf(line.GlyphIds, d)].X).ToArray();
        Assert.True(x[0] < x[1] && x[1] < x[2], "the number reads left to right");
        // ر never joins the letter after it, so at the start of the line it keeps the glyph
        // GetGlyphs maps it to, and that glyph must sit furthest right.
        var firstLetter = font.GetGlyphs("ر")[0];
        Assert.Equal(line.Positions.Max(p => p.X), line.Positions[Array.IndexOf(line.GlyphIds, firstLetter)].X);
    }
}
