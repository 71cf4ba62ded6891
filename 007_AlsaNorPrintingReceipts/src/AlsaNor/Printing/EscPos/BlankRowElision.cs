using AlsaNor.Printing.Raster;

namespace AlsaNor.Printing.EscPos;

/// <summary>
/// Turns a raster into the commands that print it: runs of inked rows as <c>GS v 0</c> bands, runs of blank rows as
/// <c>ESC J n</c> paper feeds, so blank paper costs three bytes rather than a row of zeros.
/// </summary>
public static class BlankRowElision
{
    /// <summary>The most one <c>ESC J</c> feeds.</summary>
    private const int MaxFeedDots = 255;

    /// <summary>
    /// The commands in print order. No band is taller than <paramref name="maxBandDots"/>; band rows plus feed dots add
    /// up to the raster's height.
    /// </summary>
    public static IEnumerable<byte[]> BuildCommands(MonochromeRaster raster, int maxBandDots)
    {
        ArgumentNullException.ThrowIfNull(raster);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxBandDots, 1);

        return Build(raster, maxBandDots);
    }

    private static IEnumerable<byte[]> Build(MonochromeRaster raster, int maxBandDots)
    {
        var y = 0;
        while (y < raster.HeightDots)
        {
            var start = y;
            if (IsBlank(raster, y))
            {
                while (y < raster.HeightDots && y - start < MaxFeedDots && IsBlank(raster, y))
                {
                    y++;
                }

                yield return [0x1B, 0x4A, (byte)(y - start)];
                continue;
            }

            while (y < raster.HeightDots && y - start < maxBandDots && !IsBlank(raster, y))
            {
                y++;
            }

            yield return Band(raster, start, y - start);
        }
    }

    /// <summary><c>GS v 0 m xL xH yL yH d…</c> with <c>m = 0</c>, normal density.</summary>
    private static byte[] Band(MonochromeRaster raster, int firstRow, int rowCount)
    {
        var width = raster.BytesPerRow;
        var command = new byte[8 + (width * rowCount)];
        command[0] = 0x1D;
        command[1] = 0x76;
        command[2] = 0x30;
        command[3] = 0x00;
        command[4] = (byte)(width & 0xFF);
        command[5] = (byte)(width >> 8);
        command[6] = (byte)(rowCount & 0xFF);
        command[7] = (byte)(rowCount >> 8);
        raster.Rows(firstRow, rowCount).CopyTo(command.AsSpan(8));
        return command;
    }

    private static bool IsBlank(MonochromeRaster raster, int y) =>
        !raster.Rows(y, 1).ContainsAnyExcept((byte)0);
}
