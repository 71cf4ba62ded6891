using SkiaSharp;

namespace AlsaNor.Printing.Raster;

/// <summary>
/// Converts a colour bitmap into a <see cref="MonochromeRaster"/> by luminance threshold: the last step before bytes go to the printer.
/// </summary>
/// <remarks>
/// A thermal head only fires or does not fire: there is no grey level, so anti-aliased glyph edges become a hard decision here, and the
/// threshold is that decision.
/// </remarks>
public static class BitmapThresholder
{
    /// <summary>
    /// The luminance below which an opaque pixel prints dark.
    /// </summary>
    /// <remarks>
    /// The 0.299/0.587/0.114 weighting used with it is the Rec.601 luma formula.
    /// </remarks>
    public const byte DefaultLuminanceThreshold = 128;

    /// <summary>Thresholds <paramref name="bitmap"/> into packed rows: opaque pixels darker than <paramref name="luminanceThreshold"/> are dark.</summary>
    public static MonochromeRaster ToMonochromeRaster(SKBitmap bitmap, byte luminanceThreshold = DefaultLuminanceThreshold)
    {
        ArgumentNullException.ThrowIfNull(bitmap);

        var width = bitmap.Width;
        var height = bitmap.Height;
        var dark = new bool[height, width];
        var pixels = bitmap.Pixels;

        for (var y = 0; y < height; y++)
        {
            var offset = y * width;
            for (var x = 0; x < width; x++)
            {
                var c = pixels[offset + x];
                // Luminance uses the Rec.601 weights; for example mid grey (128,128,128) comes out
                // as 127 and prints dark at the default threshold of 128.
                var luminance = (int)((0.299 * c.Red) + (0.587 * c.Green) + (0.114 * c.Blue));

                // Alpha 0 is "nothing here": a transparent corner must not threshold to black ink.
                dark[y, x] = c.Alpha > 0 && luminance < luminanceThreshold;
            }
        }

        return MonochromeRaster.Pack(dark);
    }

    /// <summary>
    /// Rebuilds an <see cref="SKBitmap"/> from packed rows, for previewing a raster stream rather than printing it.
    /// </summary>
    /// <remarks>
    /// Dark pixels become opaque black and light pixels become opaque white, which is the natural check that a printable stream decodes back
    /// to the image it was made from: there is no threshold involved on this side, and none should be, because the raster is already exactly
    /// one bit per pixel.
    /// </remarks>
    public static SKBitmap ToBitmap(MonochromeRaster raster)
    {
        ArgumentNullException.ThrowIfNull(raster);

        // Every pixel is written as opaque black or white, so the alpha this bitmap allows is
        // never used.
        var bitmap = new SKBitmap(width: raster.WidthDots, height: raster.HeightDots, isOpaque: false);
        var count = raster.WidthDots * raster.HeightDots;
        var pixels = new SKColor[count];

        for (var y = 0; y < raster.HeightDots; y++)
        {
            var offset = y * raster.WidthDots;
            for (var x = 0; x < raster.WidthDots; x++)
            {
                pixels[offset + x] = raster.GetPixel(x: x, y: y) ? SKColors.Black : SKColors.White;
            }
        }

        bitmap.Pixels = pixels;

        return bitmap;
    }
}
