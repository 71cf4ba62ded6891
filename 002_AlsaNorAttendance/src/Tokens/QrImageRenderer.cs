using QRCoder;

namespace AlsaNor.Attendance.Tokens;

/// <summary>
/// Renders the kiosk QR as a PNG whose modules are whole pixels, so it stays sharp on screen.
/// </summary>
public static class QrImageRenderer
{
    /// <summary>
    /// Encodes <paramref name="text"/> and picks the largest whole number of pixels per module
    /// that keeps the image within <paramref name="targetPixelSize"/>, but never fewer than
    /// <paramref name="minPixelsPerModule"/> (a dense code then comes out larger than the target).
    /// </summary>
    /// <returns>The PNG, its edge in pixels (quiet zone included) and the pixels per module.</returns>
    public static (byte[] Png, int PixelSize, int PixelsPerModule) RenderPngFitting(
        string text, int targetPixelSize, int minPixelsPerModule)
    {
        ArgumentException.ThrowIfNullOrEmpty(text);

        using QRCodeData data = QRCodeGenerator.GenerateQrCode(text, QRCodeGenerator.ECCLevel.M);
        // ModuleMatrix includes the four-module quiet zone on each side.
        int modules = data.ModuleMatrix.Count;
        int pixelsPerModule = Math.Max(minPixelsPerModule, targetPixelSize / modules);
        byte[] png = new PngByteQRCode(data).GetGraphic(pixelsPerModule);
        return (png, modules * pixelsPerModule, pixelsPerModule);
    }
}
