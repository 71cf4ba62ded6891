/*
 * Passes each Owner review request straight to one SyncConflictReader and returns its queue,
 * conflict and quarantine row lists as produced. Nothing is filtered or cached here, so any
 * redaction rests with the reader.
 */
using AlsaNor.Data.Reports;

namespace AlsaNor.Desktop.Composition;

/// <summary>Adapts the local read model to redacted Owner review lists.</summary>
public sealed class SyncReviewGateway : ISyncReviewGateway
{
    private readonly SyncConflictReader _reader;

    public SyncReviewGateway(SyncConflictReader reader)
    {
        // A missing reader fails at construction rather than on the first read.
        ArgumentNullException.ThrowIfNull(reader);
        _reader = reader;
    }

    public Task<IReadOnlyList<SyncQueueRow>> ReadQueueAsync(
        CancellationToken cancellationToken = default) =>
        _reader.ReadQueueAsync(cancellationToken);

    public Task<IReadOnlyList<SyncConflictRow>> ReadConflictsAsync(
        CancellationToken cancellationToken = default) =>
        _reader.ReadConflictsAsync(cancellationToken);

    public Task<IReadOnlyList<SyncQuarantineRow>> ReadQuarantineAsync(
        CancellationToken cancellationToken = default) =>
        _reader.ReadQuarantineAsync(cancellationToken);
}
