using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AlsaNor.Hardware.Printing;

/// <summary>
/// Captures bytes instead of writing to a printer. State lives on the instance, so each test gets
/// its own capture and there is no cross-test bleed. This is what lets
/// <see cref="GenericEscPosPrinter"/> be exercised without a printer.
/// </summary>
public sealed class FakePrinterTransport : IPrinterTransport
{
    // Guards the capture so concurrent callers see a consistent state.
    private readonly Lock _gate = new();
    private readonly List<byte[]> _writes = [];
    private bool _connected;

    /// <summary>
    /// Init-only, so a test fixes at construction whether the printer sees a readable channel.
    /// </summary>
    public bool CanRead { get; init; } = true;

    /// <summary>
    /// Returned on every read and never consumed; an empty array makes every read return 0.
    /// </summary>
    public byte[] StandingReadResponse { get; set; } = [];


    public bool IsConnected
    {
        get { using (_gate.EnterScope()) return _connected; }
    }

    /// <summary>Each write's bytes, in order.</summary>
    public IReadOnlyList<byte[]> Writes
    {
        // Returns a copy so a caller can enumerate it while writes continue.
        get
        {
            using (_gate.EnterScope())
                return [.. _writes];
        }
    }

    /// <summary>Everything written, concatenated in order.</summary>
    public byte[] AllBytes
    {
        get
        {
            using (_gate.EnterScope())
            {
                return [.. _writes.SelectMany(w => w)];
            }
        }
    }

    /// <summary>
    /// Makes the next <see cref="WriteAsync"/> throw this, then clears. How a test walks the
    /// write-failure branch without a printer to unplug.
    /// </summary>
    public Exception? FailNextWriteWith { get; set; }

    public Task ConnectAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using (_gate.EnterScope())
        {
            _connected = true;
        }
        return Task.CompletedTask;
    }

    public Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Copied: the caller owns the buffer and is entitled to reuse it the moment this returns.
        var copy = data.ToArray();
        using (_gate.EnterScope())
        {
            // Checked before the injected failure, so writing before connecting throws this even
            // when a failure is pending.
            if (!_connected)
                throw new InvalidOperationException(
                    "The transport was written to before ConnectAsync; a real transport has no socket yet at this point.");
            if (FailNextWriteWith is { } pending)
            {
                FailNextWriteWith = null;
                throw pending;
            }
            _writes.Add(copy);
        }
        return Task.CompletedTask;
    }

    public Task<int> ReadAsync(Memory<byte> buffer, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Truncates to the caller's buffer; the rest of the response is not kept for a later read.
        var count = Math.Min(buffer.Length, StandingReadResponse.Length);
        StandingReadResponse.AsSpan(0, count).CopyTo(buffer.Span);
        return Task.FromResult(count);
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    public void Dispose()
    {
        using (_gate.EnterScope())
        {
            // Capture is kept after disposal, so a test can inspect the writes once the printer is
            // disposed.
            _connected = false;
        }
        GC.SuppressFinalize(this);
    }
}
