using SkiaSharp;

namespace AlsaNor.Printing.Text;

/// <summary>
/// The Noto Naskh Arabic faces shipped inside this assembly (Regular 400 and Bold 700, SIL Open Font License, see
/// <c>Fonts/OFL.txt</c>), so a receipt looks the same on every machine whatever fonts it has installed.
/// </summary>
public static class NotoNaskhArabicFont
{
    private const string RegularResource = "AlsaNor.Printing.Text.Fonts.NotoNaskhArabic-Regular.ttf";
    private const string BoldResource = "AlsaNor.Printing.Text.Fonts.NotoNaskhArabic-Bold.ttf";

    /// <summary>
    /// Loads the shipped face nearest <paramref name="weight"/> the way CSS matches weights: above 500 the heavier face
    /// (so 600 gets Bold), otherwise Regular. The caller owns the typeface.
    /// </summary>
    public static SKTypeface LoadWithWeight(float weight)
    {
        var name = weight > 500f ? BoldResource : RegularResource;
        using var stream = typeof(NotoNaskhArabicFont).Assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException($"The embedded font '{name}' is missing from {typeof(NotoNaskhArabicFont).Assembly.GetName().Name}.");

        // Copied into Skia's own memory, so the typeface outlives the resource stream.
        using var data = SKData.Create(stream);
        return SKTypeface.FromData(data)
            ?? throw new InvalidOperationException($"The embedded font '{name}' could not be read as a typeface.");
    }
}
