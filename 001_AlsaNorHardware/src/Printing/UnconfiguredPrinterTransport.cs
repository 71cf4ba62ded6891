namespace AlsaNor.Hardware.Printing;

/// <summary>
/// Stands where the printer would be while none is set up: every other screen still works, and every print is refused.
/// </summary>
public sealed class UnconfiguredPrinterTransport : IPrinterTransport
{
    /// <summary>Whether <paramref name="options"/> name no destination for the chosen transport.</summary>
    public static bool IsUnconfigured(PrinterOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        return options.Transport switch
        {
            PrinterTransportKind.WindowsRaw => string.IsNullOrWhiteSpace(options.WindowsPrinterName),
            PrinterTransportKind.Tcp => string.IsNullOrWhiteSpace(options.TcpHost),
            _ => false,
        };
    }

    public bool CanRead => false;

    public Task ConnectAsync(CancellationToken cancellationToken) =>
        throw new PrinterNotConfiguredException();

    public Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken) =>
        throw new PrinterNotConfiguredException();

    public Task<int> ReadAsync(Memory<byte> buffer, TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult(0);

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    public void Dispose()
    {
    }
}
