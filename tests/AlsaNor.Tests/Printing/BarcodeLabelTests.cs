/*
 * Checks barcode labels end to end: a label composed for a code is rendered at 384 dots,
 * thresholded to the monochrome raster a printer would get, and read back with ZXing's Code 128
 * reader, which must return the exact code. It also checks BarcodeLabelComposer.Fits for two paper
 * widths, and that it rejects text Code 128 cannot carry.
 */
using AlsaNor.Printing.Raster;
using AlsaNor.Printing.Receipts;
using ZXing;
using ZXing.Common;
using ZXing.OneD;

namespace AlsaNor.Tests.Printing;

public sealed class BarcodeLabelTests
{
    [Theory]
    [InlineData("6291100123456")]
    [InlineData("62911001234567")]
    [InlineData("LOT-77a")]
    [InlineData("B12345678x")]
    public void Composed_label_prints_a_bar_that_scans_back_to_its_code(string code)
    {
        var label = BarcodeLabelComposer.Compose(new BarcodeLabelRequest("باراسيتامول 500 مغ", code, "1,500 د.ع", 1));
        using var renderer = new ReceiptRenderer();
        using var bitmap = renderer.Render(label, 384);
        var raster = BitmapThresholder.ToMonochromeRaster(bitmap);

        // Inked dots become 0 and blank dots 255, one byte per dot, row by row: the Gray8 layout
        // that RGBLuminanceSource expects.
        var gray = new byte[raster.WidthDots * raster.HeightDots];
        for (var y = 0; y < raster.HeightDots; y++)
        {
            for (var x = 0; x < raster.WidthDots; x++)
            {
                gray[(y * raster.WidthDots) + x] = raster.GetPixel(x, y) ? (byte)0 : (byte)255;
            }
        }

        var source = new RGBLuminanceSource(gray, raster.WidthDots, raster.HeightDots, RGBLuminanceSource.BitmapFormat.Gray8);
        var result = new Code128Reader().decode(new BinaryBitmap(new HybridBinarizer(source)));

        Assert.NotNull(result);
        Assert.Equal(code, result.Text);
    }

    [Theory]
    [InlineData("6291100123456", 384, true)]
    [InlineData("ABCDEFGHIJKLMNOP", 384, false)]
    [InlineData("ABCDEFGHIJKLMNOP", 576, true)]
    public void Fits_tells_whether_the_code_scans_on_the_paper(string code, int dotsPerLine, bool fits)
    {
        // A 13-digit code fits 384 dots, while 16 letters need the wider 576.
        Assert.Equal(fits, BarcodeLabelComposer.Fits(code, dotsPerLine));
    }

    [Fact]
    public void Fits_refuses_a_code_code128_cannot_encode()
    {
        // Code 128 encodes only ASCII characters, so Arabic letters throw instead of returning
        // false.
        Assert.Throws<ArgumentException>(() => BarcodeLabelComposer.Fits("دواء", 576));
    }
}
