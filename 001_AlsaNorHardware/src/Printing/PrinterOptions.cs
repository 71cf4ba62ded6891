using System;

namespace AlsaNor.Hardware.Printing;

public enum PrinterTransportKind
{
    /// <summary>Windows spooler RAW datatype via winspool.drv (WindowsRawPrintTransport).</summary>
    WindowsRaw,
    /// <summary>Raw TCP to the printer, port 9100 by default.</summary>
    Tcp,
}

/// <summary>
/// Configuration bound from the container.
/// </summary>
public sealed class PrinterOptions
{
    /// <summary>
    /// Default is the spooler; a value outside the enum gets a FakePrinterTransport at
    /// registration.
    /// </summary>
    public PrinterTransportKind Transport { get; set; } = PrinterTransportKind.WindowsRaw;

    /// <summary>Spooler printer name.</summary>
    public string WindowsPrinterName { get; set; } = string.Empty;

    public string TcpHost { get; set; } = string.Empty;
    public int TcpPort { get; set; } = 9100;

    public int DotsPerLine { get; set; } = 576;
    public int DotsPerMm { get; set; } = 8;
    public int MaxRasterHeightDots { get; set; } = 255;

    public DrawerPin DrawerPin { get; set; } = DrawerPin.Pin2;

    /// <summary>
    /// Builds the capability record the printer is constructed from. The GS v 0 byte-width needs
    /// a width that is a multiple of 8, so any other configured width is rejected here rather than
    /// silently rounded.
    /// </summary>
    public PrinterCapabilities ToCapabilities()
    {
        // The first four checks also catch zero and negative values, for example a width of 0.
        ArgumentOutOfRangeException.ThrowIfLessThan(DotsPerLine, 8);
        ArgumentOutOfRangeException.ThrowIfLessThan(DotsPerMm, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(MaxRasterHeightDots, 1);
        // For example 576 passes as 72 bytes per row, and 580 is rejected.
        if (DotsPerLine % 8 != 0)
            throw new ArgumentOutOfRangeException(nameof(DotsPerLine), DotsPerLine,
                "GS v 0 addresses whole bytes per row, so the print width must be a multiple of 8 dots.");

        // Status is read back only over TCP.
        return new PrinterCapabilities(
            DotsPerLine, DotsPerMm, MaxRasterHeightDots,
            SupportsRaster: true, SupportsCut: true, SupportsDrawerKick: true,
            SupportsStatusRead: Transport == PrinterTransportKind.Tcp);
    }
}
