using AlsaNor.Core.Import;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// Tries every available recogniser over one photo, one after the other, and
/// hands back the best attempt.
/// </summary>
public sealed class InvoiceScanGateway : IInvoiceScanGateway
{
    private readonly IReadOnlyList<IPageTextReader> _readers;

    /// <summary>
    /// A seam rather than the abstraction, so the machine-specific recogniser stays
    /// swappable and a headless host (ADR-0013) can construct the ViewModel graph
    /// to catch a wiring slip without pulling the Windows assets with it.
    /// </summary>
    public InvoiceScanGateway(IEnumerable<IPageTextReader> readers)
    {
        ArgumentNullException.ThrowIfNull(readers);
        // Copied once so the list of readers is fixed for this gateway's lifetime and can be
        // walked on every scan.
        _readers = [.. readers];
    }

    /// <inheritdoc/>
    public async Task<ScannedAttempt?> ScanAsync(
        string imagePath, CancellationToken cancellationToken = default)
    {
        // Rejects a blank path before any reader runs, instead of letting each one fail and be
        // silently skipped.
        ArgumentException.ThrowIfNullOrWhiteSpace(imagePath);

        var attempts = new List<ScannedAttempt>();
        foreach (var reader in _readers)
        {
            try
            {
                // Each reader gets its own fresh stream from the start of the file, since a
                // previous reader may have consumed or closed the last one.
                await using var image = File.OpenRead(imagePath);
                var words = await reader.ReadAsync(image, cancellationToken).ConfigureAwait(false);
                attempts.Add(new ScannedAttempt(
                    reader.NameAr, reader.LeavesTheBuilding, ScannedInvoiceReader.Read(words)));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // An engine that cannot run — no local language pack, a photo it
                // refuses to decode — is not the operator's dead end: the next
                // one still gets its chance over the same file (ADR-0010 §4).
            }
        }

        // Every reader that threw is simply absent from the list; with none, Best gets an empty
        // list, and what it returns then decides the null result.
        return ScannedAttempts.Best(attempts);
    }
}
