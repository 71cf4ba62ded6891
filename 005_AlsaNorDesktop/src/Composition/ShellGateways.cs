/*
 * Declares the two sync seams the shell reads. One captures a single status snapshot. The other
 * returns the queue, conflict and quarantine rows as three separate read-only lists, each through
 * its own cancellable call.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlsaNor.Data.Reports;
using AlsaNor.Data.Sync;

namespace AlsaNor.Desktop.Composition;

public interface ISyncStatusGateway { Task<SyncSnapshot> CaptureAsync(CancellationToken cancellationToken = default); }
public interface ISyncReviewGateway
{
    Task<IReadOnlyList<SyncQueueRow>> ReadQueueAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SyncConflictRow>> ReadConflictsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SyncQuarantineRow>> ReadQuarantineAsync(CancellationToken cancellationToken = default);
}
