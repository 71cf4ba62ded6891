using System;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using AlsaNor.App;
using AlsaNor.Hardware.Printing;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Ui.Web;

/// <summary>
/// <see cref="IReceiptPrinter"/> for the browser host.
///
/// <para>The receipt is rendered by <see cref="ReceiptRenderer" /> to a
/// 58/80 mm raster and sent to the browser print channel as a PNG rather than
/// as an HTML approximation.</para>
/// </summary>
public sealed class BrowserReceiptPrinter : IReceiptPrinter, IAsyncDisposable, IDisposable
{
    private readonly ReceiptRenderer _renderer;
    private readonly BrowserPrintChannel _channel;

    public BrowserReceiptPrinter(
        ReceiptRenderer renderer, BrowserPrintChannel channel, PrinterOptions options)
    {
        ArgumentNullException.ThrowIfNull(renderer);
        ArgumentNullException.ThrowIfNull(channel);
        ArgumentNullException.ThrowIfNull(options);

        _renderer = renderer;
        _channel = channel;

        // Capabilities are fixed at construction; DotsPerLine drives both the render width and the
        // chosen paper width.
        Capabilities = options.ToCapabilities();
    }

    public PrinterCapabilities Capabilities { get; }

    /// <summary>Always ready — there is no device to be asleep.</summary>
    public Task<PrinterStatus> GetStatusAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(PrinterStatus.Ready);

    /// <summary>
    /// Rendering and handing to the channel happen synchronously; the returned task is already
    /// complete.
    /// </summary>
    public Task PrintAsync(ReceiptDocument document, CancellationToken cancellationToken = default)
    {
        using SKBitmap bitmap = _renderer.Render(document, Capabilities.DotsPerLine);
        Show(document.InvoiceNumber, bitmap);
        return Task.CompletedTask;
    }

    public Task PrintAsync(PrintedDocument document, CancellationToken cancellationToken = default)
    {
        using SKBitmap bitmap = _renderer.Render(document, Capabilities.DotsPerLine);
        Show(document.Reference, bitmap);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Raw ESC/POS bytes, cash drawer commands and cuts are accepted and ignored, since the browser
    /// has no device to send them to.
    /// </summary>
    public Task PrintRawAsync(ReadOnlyMemory<byte> escPos, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public Task OpenCashDrawerAsync(
        DrawerPin pin = DrawerPin.Pin2, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public Task OpenCashDrawerRealtimeAsync(
        DrawerPin pin = DrawerPin.Pin2, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public Task CutAsync(CutMode mode = CutMode.Partial, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    private void Show(string title, SKBitmap bitmap)
    {
        // PNG rather than JPEG: receipt text needs hard edges and there is no
        // photographic content for lossy compression to flatter.
        using SKData png = bitmap.Encode(SKEncodedImageFormat.Png, quality: 100);
        // 384 dots or fewer counts as 58 mm paper and anything wider as 80 mm; for example, 576
        // dots gives 80.
        var medium = Capabilities.DotsPerLine <= 384 ? 58 : 80;
        // The image is sent as base64 PNG with no HTML, the reverse of the grid printer's request.
        _channel.Print(new PrintRequest(title, Convert.ToBase64String(png.ToArray()), null, medium));
    }

    /// <summary>
    /// Nothing is owned here that needs releasing.
    /// </summary>
    public void Dispose() { }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
