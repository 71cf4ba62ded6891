namespace AlsaNor.Printing.Raster;

/// <summary>
/// A 1-bit image in the row layout <c>GS v 0</c> sends: each row packed into whole bytes, most significant bit the leftmost
/// dot, a set bit a dot that fires.
/// </summary>
public sealed class MonochromeRaster
{
    private readonly byte[] _packed;

    private MonochromeRaster(int widthDots, int heightDots, byte[] packed)
    {
        WidthDots = widthDots;
        HeightDots = heightDots;
        BytesPerRow = (widthDots + 7) / 8;
        _packed = packed;
    }

    public int WidthDots { get; }

    public int HeightDots { get; }

    /// <summary>Bytes per packed row; a width that is not a multiple of 8 is padded with light dots.</summary>
    internal int BytesPerRow { get; }

    /// <summary>The size of the packed rows, without any command around them.</summary>
    public int PackedByteCount => _packed.Length;

    /// <summary>Packs <paramref name="dark"/>, indexed <c>[y, x]</c>, into rows.</summary>
    public static MonochromeRaster Pack(bool[,] dark)
    {
        ArgumentNullException.ThrowIfNull(dark);

        var height = dark.GetLength(0);
        var width = dark.GetLength(1);
        var bytesPerRow = (width + 7) / 8;
        var packed = new byte[bytesPerRow * height];
        for (var y = 0; y < height; y++)
        {
            var row = y * bytesPerRow;
            for (var x = 0; x < width; x++)
            {
                if (dark[y, x])
                {
                    packed[row + (x >> 3)] |= (byte)(0x80 >> (x & 7));
                }
            }
        }

        return new MonochromeRaster(width, height, packed);
    }

    /// <summary>Whether the dot at (<paramref name="x"/>, <paramref name="y"/>) fires.</summary>
    public bool GetPixel(int x, int y)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(x);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(x, WidthDots);
        ArgumentOutOfRangeException.ThrowIfNegative(y);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(y, HeightDots);

        return (_packed[(y * BytesPerRow) + (x >> 3)] & (0x80 >> (x & 7))) != 0;
    }

    /// <summary>The packed bytes of rows <paramref name="firstRow"/> onwards, <paramref name="rowCount"/> of them.</summary>
    internal ReadOnlySpan<byte> Rows(int firstRow, int rowCount) =>
        _packed.AsSpan(firstRow * BytesPerRow, rowCount * BytesPerRow);
}
