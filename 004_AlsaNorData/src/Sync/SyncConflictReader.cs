using Microsoft.Data.Sqlite;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Reports;

/// <summary>An outbox row still waiting on the cloud (payloads are not shown).</summary>
public sealed record SyncQueueRow(long Sequence, long EnqueuedAtUtc, string EntityType, string Status, int AttemptCount, string LastError);

/// <summary>A change the device could not reconcile with the cloud.</summary>
public sealed record SyncConflictRow(Guid Id, long DetectedAtUtc, string EntityType, string ConflictType, string ServerMessage);

/// <summary>An event the server set aside, kept here as evidence.</summary>
public sealed record SyncQuarantineRow(
    Guid Id, long QuarantinedAtUtc, string EntityType, string LedgerClass, string ServerErrorCode, string ServerErrorDetail,
    long MoneyImpactMinor, string Resolution);

/// <summary>
/// The owner's sync review lists: the waiting queue, the unreviewed conflicts and the pending quarantine, each the
/// newest 200 rows, without the payloads they carry.
/// </summary>
public sealed class SyncConflictReader
{
    /// <summary>Rows per list.</summary>
    public const int Limit = 200;

    private readonly IMainDbConnectionSource _reads;

    public SyncConflictReader(IMainDbConnectionSource reads)
    {
        ArgumentNullException.ThrowIfNull(reads);
        _reads = reads;
    }

    public Task<IReadOnlyList<SyncQueueRow>> ReadQueueAsync(CancellationToken cancellationToken = default) =>
        ReadAsync(
            """
            SELECT sequence, created_at_utc, entity_type, status, attempt_count, last_error
              FROM outbox_messages
             WHERE status IN ('Pending','InFlight','Failed','Buffered')
             ORDER BY sequence DESC
             LIMIT @limit;
            """,
            reader => new SyncQueueRow(reader.GetInt64(0), reader.GetInt64(1), reader.GetString(2), reader.GetString(3),
                reader.GetInt32(4), reader.GetString(5)),
            cancellationToken);

    public Task<IReadOnlyList<SyncConflictRow>> ReadConflictsAsync(CancellationToken cancellationToken = default) =>
        ReadAsync(
            """
            SELECT id, detected_at_utc, entity_type, conflict_type, server_message
              FROM sync_conflicts
             WHERE is_reviewed = 0
             ORDER BY detected_at_utc DESC
             LIMIT @limit;
            """,
            reader => new SyncConflictRow(AlsaNor.Core.Ids.GuidBigEndian.FromBytes((byte[])reader[0]), reader.GetInt64(1),
                reader.GetString(2), reader.GetString(3), reader.GetString(4)),
            cancellationToken);

    public Task<IReadOnlyList<SyncQuarantineRow>> ReadQuarantineAsync(CancellationToken cancellationToken = default) =>
        ReadAsync(
            """
            SELECT id, quarantined_at_utc, entity_type, ledger_class, server_error_code, server_error_detail,
                   money_impact_minor, resolution
              FROM sync_quarantine
             WHERE resolution = 'Pending'
             ORDER BY quarantined_at_utc DESC
             LIMIT @limit;
            """,
            reader => new SyncQuarantineRow(AlsaNor.Core.Ids.GuidBigEndian.FromBytes((byte[])reader[0]), reader.GetInt64(1),
                reader.GetString(2), reader.GetString(3), reader.GetString(4), reader.GetString(5), reader.GetInt64(6),
                reader.GetString(7)),
            cancellationToken);

    private async Task<IReadOnlyList<T>> ReadAsync<T>(string sql, Func<SqliteDataReader, T> map, CancellationToken cancellationToken)
    {
        await using SqliteConnection connection = _reads.OpenRead();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("@limit", Limit);
        var rows = new List<T>();
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            rows.Add(map(reader));
        }

        return rows;
    }
}
