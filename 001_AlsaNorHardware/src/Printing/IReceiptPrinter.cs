using AlsaNor.Printing.Receipts;

namespace AlsaNor.Hardware.Printing;

/// <summary>
/// The receipt printer as the program sees it: documents in, paper, cuts and drawer pulses out.
/// </summary>
public interface IReceiptPrinter : IAsyncDisposable, IDisposable
{
    PrinterCapabilities Capabilities { get; }

    Task PrintAsync(ReceiptDocument document, CancellationToken cancellationToken = default);

    Task PrintAsync(PrintedDocument document, CancellationToken cancellationToken = default);

    /// <summary>Sends ESC/POS bytes as they are.</summary>
    Task PrintRawAsync(ReadOnlyMemory<byte> escPos, CancellationToken cancellationToken = default);

    Task OpenCashDrawerAsync(DrawerPin pin = DrawerPin.Pin2, CancellationToken cancellationToken = default);

    Task OpenCashDrawerRealtimeAsync(DrawerPin pin = DrawerPin.Pin2, CancellationToken cancellationToken = default);

    Task CutAsync(CutMode mode = CutMode.Partial, CancellationToken cancellationToken = default);

    Task<PrinterStatus> GetStatusAsync(CancellationToken cancellationToken = default);
}
