namespace AlsaNor.Hardware.Printing;

/// <summary>
/// The byte channel to the printer. <see cref="GenericEscPosPrinter"/> connects once, then writes commands and, where
/// <see cref="CanRead"/>, reads status bytes back.
/// </summary>
public interface IPrinterTransport : IAsyncDisposable, IDisposable
{
    /// <summary>Whether the printer's answers can be read back on this channel.</summary>
    bool CanRead { get; }

    Task ConnectAsync(CancellationToken cancellationToken);

    Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken);

    /// <summary>
    /// Reads what the printer sent, waiting at most <paramref name="timeout"/>; 0 when nothing came in that time.
    /// </summary>
    Task<int> ReadAsync(Memory<byte> buffer, TimeSpan timeout, CancellationToken cancellationToken);
}
