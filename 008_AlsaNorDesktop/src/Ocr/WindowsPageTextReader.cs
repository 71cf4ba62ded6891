using System.Runtime.InteropServices.WindowsRuntime;
using AlsaNor.Core.Import;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace AlsaNor.Ocr;

/// <summary>
/// Reads a photographed page with the OCR engine built into Windows, for one language. The page
/// never leaves the machine.
/// </summary>
public sealed class WindowsPageTextReader : IPageTextReader
{
    private readonly OcrEngine _engine;

    private WindowsPageTextReader(OcrEngine engine, string labelAr)
    {
        _engine = engine;
        NameAr = labelAr;
    }

    public string NameAr { get; }

    public bool LeavesTheBuilding => false;

    /// <summary>
    /// The reader for <paramref name="cultureTag"/>, or null when Windows has no OCR engine for
    /// that language on this machine.
    /// </summary>
    public static WindowsPageTextReader? For(string cultureTag, string labelAr)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cultureTag);
        if (!Language.IsWellFormed(cultureTag))
        {
            return null;
        }

        var engine = OcrEngine.TryCreateFromLanguage(new Language(cultureTag));
        return engine is null ? null : new WindowsPageTextReader(engine, labelAr);
    }

    /// <summary>The page's words line by line, each with its box in the image's pixels.</summary>
    public async Task<IReadOnlyList<ScannedWord>> ReadAsync(Stream image,
                                                            CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);

        // The decoder needs a seekable stream; the caller's may be a network or camera stream.
        using var buffer = new MemoryStream();
        await image.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
        buffer.Position = 0;

        var decoder = await BitmapDecoder.CreateAsync(buffer.AsRandomAccessStream())
            .AsTask(cancellationToken).ConfigureAwait(false);
        using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied)
            .AsTask(cancellationToken).ConfigureAwait(false);
        var result = await _engine.RecognizeAsync(bitmap).AsTask(cancellationToken).ConfigureAwait(false);

        return result.Lines
            .SelectMany(line => line.Words)
            .Select(word => new ScannedWord(
                word.Text,
                word.BoundingRect.X,
                word.BoundingRect.Y,
                word.BoundingRect.Width,
                word.BoundingRect.Height))
            .ToList();
    }
}
