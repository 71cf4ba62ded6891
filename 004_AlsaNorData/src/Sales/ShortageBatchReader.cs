using AlsaNor.Core.Ids;
using AlsaNor.Core.Time;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Sales;

/// <summary>
/// Resolves the batch a shortage-allocation line is anchored to: the
/// earliest-expiring live batch of the item in this branch, FIFO by
/// `received_at_utc` within a shared expiry day, then by `id`.
///
/// Only batches that are not soft-deleted, are `Active`, and have not
/// expired on the current business day are considered.
/// </summary>
public sealed class ShortageBatchReader
{
    /// <summary>
    /// The SQL that picks the concrete batch a shortage-allocation line is
    /// anchored to.
    /// </summary>
    internal const string NearestLiveBatchSql =
        """
        SELECT b.id
          FROM item_batches b
         WHERE b.branch_id = @branchId
           AND b.item_id = @itemId
           AND b.is_deleted = 0
           AND b.status = 'Active'
           AND b.expiry_date >= @today
         ORDER BY b.expiry_date ASC, b.received_at_utc ASC, b.id ASC
         LIMIT 1;
        """;

    private readonly IMainDbConnectionSource _connections;
    private readonly IClock _clock;

    public ShortageBatchReader(IMainDbConnectionSource connections, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(clock);
        _connections = connections;
        _clock = clock;
    }

    /// <summary>
    /// The nearest-expiring live batch of the item in this branch, or
    /// <c>null</c> when there is no such batch, so the caller writes SQL NULL.
    /// </summary>
    public async Task<Guid?> FindNearestLiveBatchAsync(
        Guid itemId,
        CancellationToken cancellationToken = default)
    {
        // The connection is opened for reading and disposed on every exit path, including when no
        // batch matches or the query is cancelled.
        var connection = _connections.OpenRead();
        await using var connectionScope = connection.ConfigureAwait(false);

        var tenant = await SaleContextReader
            .ReadTenantAsync(connection, cancellationToken).ConfigureAwait(false);
        // The business day comes from the tenant's time zone and day cutoff, so near midnight it
        // can differ from the UTC date.
        var calendar = new BusinessCalendar(_clock, tenant.TimeZoneId, tenant.DayCutoffMinutes);
        var branchId = await SaleContextReader
            .ReadThisBranchAsync(connection, cancellationToken).ConfigureAwait(false);

        var command = connection.CreateCommand();
        await using var commandScope = command.ConfigureAwait(false);
        command.CommandText = NearestLiveBatchSql;
        // Ids are bound as big-endian blobs because the stored keys must match byte for byte; a
        // different byte order would never match.
        command.Parameters.Add(new Microsoft.Data.Sqlite.SqliteParameter("@branchId", Microsoft.Data.Sqlite.SqliteType.Blob)
        {
            Value = GuidBigEndian.ToBytes(branchId),
        });
        command.Parameters.Add(new Microsoft.Data.Sqlite.SqliteParameter("@itemId", Microsoft.Data.Sqlite.SqliteType.Blob)
        {
            Value = GuidBigEndian.ToBytes(itemId),
        });
        // A batch that expires today is still live, because the SQL keeps rows where `expiry_date
        // >= @today`.
        command.Parameters.Add(new Microsoft.Data.Sqlite.SqliteParameter("@today", calendar.Today()));

        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // Any result that is not a blob, including no row at all, becomes null instead of an empty
        // Guid.
        return value is byte[] blob ? GuidBigEndian.FromBytes(blob) : null;
    }
}
