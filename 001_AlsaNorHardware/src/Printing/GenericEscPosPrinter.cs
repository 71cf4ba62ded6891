using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SkiaSharp;
using AlsaNor.Printing.EscPos;
using AlsaNor.Printing.Raster;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Hardware.Printing;

/// <summary>
/// The one printer implementation for every device this product supports: raster out, ESC/POS
/// toward drawer and cutter. A device the standard cannot reach is a configuration value, not
/// another class. Generic because naming a device is how "generic" quietly becomes false.
/// </summary>
public sealed class GenericEscPosPrinter : IReceiptPrinter
{
    private readonly IPrinterTransport _transport;
    private readonly ReceiptRenderer _renderer;
    private readonly PrinterCapabilities _capabilities;
    private readonly ILogger<GenericEscPosPrinter> _logger;

    // One job at a time on the device.
    private readonly SemaphoreSlim _oneJobAtATime = new(1, 1);

    private bool _connected;

    // Disposal is not gated by the job semaphore, which a long print would hold and starve. This
    // flag is what makes a second disposal a no-op and turns use-after-dispose into a thrown
    // exception instead of a write to a closed transport.
    private int _disposed;

    // Distinct from the job semaphore, which the real-time drawer and status calls do not take: this gate
    // makes the transport open once.
    private readonly SemaphoreSlim _connectGate = new(1, 1);

    /// <summary>
    /// The largest raster band the device accepts, in dot rows: the configured limit, never more
    /// than the 4095 rows a single <c>GS v 0</c> band is given here.
    /// </summary>
    internal static int ResolveMaxBandHeightDots(PrinterCapabilities capabilities)
    {
        ArgumentNullException.ThrowIfNull(capabilities);

        // Zero or a negative limit is rejected on every print instead of being replaced with a
        // default.
        if (capabilities.MaxRasterHeightDots < 1)
            throw new ArgumentOutOfRangeException(nameof(capabilities), capabilities.MaxRasterHeightDots,
                "A printer that admits no raster row at all cannot print a receipt; MaxRasterHeightDots must "
                + "be at least 1. Zero here is a mis-configured capability, not a printer, and silently "
                + "substituting a default would print a receipt the operator did not ask for on a device "
                + "nobody has described.");

        // For example, 255 stays 255 and 10000 becomes 4095.
        return Math.Min(capabilities.MaxRasterHeightDots, 4095);
    }

    public GenericEscPosPrinter(IPrinterTransport transport, ReceiptRenderer renderer,
        PrinterCapabilities capabilities, ILogger<GenericEscPosPrinter> logger)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(renderer);
        ArgumentNullException.ThrowIfNull(capabilities);
        ArgumentNullException.ThrowIfNull(logger);

        _transport = transport;
        _renderer = renderer;
        _capabilities = capabilities;
        _logger = logger;
    }

    public PrinterCapabilities Capabilities => _capabilities;

    public Task PrintAsync(ReceiptDocument document, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        return PrintAsync(ReceiptRenderer.ToPrintedDocument(document), cancellationToken);
    }

    /// <summary>
    /// Renders the document to a monochrome raster at the device width and sends it as one job:
    /// initialise, raster bands, partial cut.
    /// </summary>
    public async Task PrintAsync(PrintedDocument document, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);

        // Validated before the semaphore is taken, so a bad capability throws without waiting on a
        // running job.
        int maxBand = ResolveMaxBandHeightDots(_capabilities);

        // Taken before connecting, so a queued job never reaches the transport while another job
        // is writing.
        await _oneJobAtATime.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureConnectedAsync(cancellationToken).ConfigureAwait(false);

            MonochromeRaster raster;
            // The bitmap is released as soon as it is thresholded; only the packed raster is kept
            // for the stream.
            using (SKBitmap bitmap = _renderer.Render(document, _capabilities.DotsPerLine))
            {
                raster = BitmapThresholder.ToMonochromeRaster(bitmap);
            }

            // Sized for the packed raster plus room for the commands around it, so most jobs need
            // no regrowth.
            using var stream = new MemoryStream(raster.PackedByteCount + 4096);
            Write(stream, EscInitializePrinter.Build());
            // BlankRowElision owns the band cap: no band it emits is taller than maxBand.
            foreach (byte[] command in BlankRowElision.BuildCommands(raster, maxBand))
                Write(stream, command);
            // Every job ends in a partial cut whatever the document asks for; a full cut is
            // available only through CutAsync.
            Write(stream, GsPaperCut.Build(ToEscPosCutMode(CutMode.Partial)));

            // GetBuffer can be longer than the data written, so only the first Length bytes are
            // sent.
            await _transport.WriteAsync(stream.GetBuffer().AsMemory(0, (int)stream.Length),
                cancellationToken).ConfigureAwait(false);

            _logger.LogInformation("Printed document {Reference}: {Bytes} bytes, {Height} dot rows",
                document.Reference, stream.Length, raster.HeightDots);
        }
        finally
        {
            _oneJobAtATime.Release();
        }
    }

    /// <summary>
    /// The bytes are sent as given without checking; the job semaphore still keeps them apart from
    /// any raster job.
    /// </summary>
    public async Task PrintRawAsync(ReadOnlyMemory<byte> escPos,
        CancellationToken cancellationToken = default)
    {
        await _oneJobAtATime.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureConnectedAsync(cancellationToken).ConfigureAwait(false);
            await _transport.WriteAsync(escPos, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _oneJobAtATime.Release();
        }
    }

    public async Task OpenCashDrawerAsync(DrawerPin pin = DrawerPin.Pin2,
        CancellationToken cancellationToken = default)
    {
        // The drawer kick takes the job semaphore, so it never reaches the transport while a
        // print job is still writing.
        await _oneJobAtATime.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureConnectedAsync(cancellationToken).ConfigureAwait(false);
            // t1=50, t2=100: the pulse on and off times of ESC p.
            await _transport.WriteAsync(EscPCashDrawer.Build(ToConnectorPin(pin), 50, 100),
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _oneJobAtATime.Release();
        }
    }

    /// <summary>
    /// Kicks the drawer with the real-time <c>DLE DC4</c> command rather than <c>ESC p</c>.
    /// </summary>
    public async Task OpenCashDrawerRealtimeAsync(DrawerPin pin = DrawerPin.Pin2,
        CancellationToken cancellationToken = default)
    {
        await EnsureConnectedAsync(cancellationToken).ConfigureAwait(false);
        await _transport.WriteAsync(DleDc4CashDrawer.Build(ToConnectorPin(pin)),
            cancellationToken).ConfigureAwait(false);
    }

    public async Task CutAsync(CutMode mode = CutMode.Partial,
        CancellationToken cancellationToken = default)
    {
        // A cutter command occupies the same device as a print job and interleaving the two corrupts
        // both streams without an error, so it takes the same semaphore the raster path does.
        await _oneJobAtATime.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureConnectedAsync(cancellationToken).ConfigureAwait(false);
            await _transport.WriteAsync(GsPaperCut.Build(ToEscPosCutMode(mode)),
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _oneJobAtATime.Release();
        }
    }

    public async Task<PrinterStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        // Checked before the capability test, so a disposed printer throws even when the answer
        // would be Unknown.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // Without a status-capable device and a readable channel there is nothing to ask.
        if (!_capabilities.SupportsStatusRead || !_transport.CanRead)
            return PrinterStatus.Unknown;

        await EnsureConnectedAsync(cancellationToken).ConfigureAwait(false);

        // DLE EOT 4: paper roll sensor status.
        await _transport.WriteAsync(new byte[] { 0x10, 0x04, 0x04 }, cancellationToken)
            .ConfigureAwait(false);
        var response = new byte[1];
        // Waits 300 ms for the status byte; nothing in that time counts as offline.
        int read = await _transport.ReadAsync(response, TimeSpan.FromMilliseconds(300), cancellationToken)
            .ConfigureAwait(false);
        if (read != 1)
            return PrinterStatus.Offline; // silence or a short read is the same answer

        // Bits 5 and 6 mean the roll is out; this is checked first, so it outranks the low-paper
        // bits.
        if ((response[0] & 0x60) != 0)
            return PrinterStatus.PaperOut;

        // Bits 2 and 3 mean paper is near its end; with all four bits clear the printer is ready.
        return (response[0] & 0x0C) == 0 ? PrinterStatus.Ready : PrinterStatus.PaperLow;
    }

    public void Dispose()
    {
        // Whichever of Dispose or DisposeAsync runs first sets the flag; every later call to
        // either returns at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Closes the device connection. A dispose that throws is a disposal that did not happen:
        // the container's dispose loop would be aborted at this transport, and every service
        // registered before this printer would sit undisposed with its handles open.
        try
        {
            _transport.Dispose();
        }
        catch (Exception ex)
        {
            LogTransportCloseFailure(ex);
        }
        GC.SuppressFinalize(this);
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Closes the device connection.
        try
        {
            await _transport.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogTransportCloseFailure(ex);
        }
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Logged, not rethrown: a transport that refuses to close is a defect to chase, but letting it
    /// escape would abort the container's dispose loop.
    /// </summary>
    private void LogTransportCloseFailure(Exception ex) =>
        _logger.LogError(ex, "The printer transport failed to close. The printer is disposed regardless: "
            + "letting this escape would abort the container's dispose loop and leave every service "
            + "registered before the printer undisposed.");

    /// <summary>
    /// Any value except Pin5 maps to pin 2.
    /// </summary>
    private static EscPCashDrawer.ConnectorPin ToConnectorPin(DrawerPin pin) =>
        pin == DrawerPin.Pin5 ? EscPCashDrawer.ConnectorPin.Pin5 : EscPCashDrawer.ConnectorPin.Pin2;

    /// <summary>
    /// Any value except Full maps to a partial cut.
    /// </summary>
    private static GsPaperCut.CutMode ToEscPosCutMode(CutMode mode) =>
        mode == CutMode.Full ? GsPaperCut.CutMode.Full : GsPaperCut.CutMode.Partial;

    // MemoryStream.Write(byte[]) cannot fail: it writes into a buffer it grows on demand, with
    // nothing to check afterwards.
    private static void Write(MemoryStream stream, byte[] bytes) => stream.Write(bytes, 0, bytes.Length);

    private async Task EnsureConnectedAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // Fast path without the gate; the flag is only ever set from false to true.
        if (Volatile.Read(ref _connected))
            return;

        await _connectGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again under the gate: another caller may have opened the transport meanwhile.
            if (_connected)
                return;

            await _transport.ConnectAsync(cancellationToken).ConfigureAwait(false);
            // Set only after ConnectAsync succeeds, so a failed or cancelled connect leaves the
            // next caller to try again.
            Volatile.Write(ref _connected, true);
        }
        finally
        {
            _connectGate.Release();
        }
    }
}

/// <summary>Width and raster limits are properties of the device, not constants. Records give value equality.</summary>
public sealed record PrinterCapabilities(
    int DotsPerLine,
    int DotsPerMm,
    int MaxRasterHeightDots,
    bool SupportsRaster,
    bool SupportsCut,
    bool SupportsDrawerKick,
    bool SupportsStatusRead)
{
    /// <summary>
    /// 576 dots at 8/mm: a 72 mm print area, raster bands of at most 255 rows, no status read.
    /// </summary>
    public static PrinterCapabilities Default80Mm { get; } = new(
        DotsPerLine: 576,
        DotsPerMm: 8,
        MaxRasterHeightDots: 255,
        SupportsRaster: true,
        SupportsCut: true,
        SupportsDrawerKick: true,
        SupportsStatusRead: false);

    /// <summary>
    /// 384 dots at 8/mm: a 48 mm print area; everything else as <see cref="Default80Mm"/>.
    /// </summary>
    public static PrinterCapabilities Default58Mm { get; } = Default80Mm with
    {
        DotsPerLine = 384,
    };
}
