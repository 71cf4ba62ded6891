using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;

namespace AlsaNor.Data.Sync;

/// <summary>
/// Queues the <c>tenant</c> row's snapshot (the pharmacy's identity columns <c>RowSnapshots</c> lets travel)
/// for the outbox, after the row was updated on the same connection.
/// </summary>
public static class TenantProfileSync
{
    public static async Task QueueAsync(
        SqliteConnection connection, Guid actorUserId, long nowUtcMs, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText = "SELECT id FROM tenant WHERE singleton_guard = 1;";
        if (await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is byte[] tenantId)
        {
            await RowSnapshotWriter.QueueAsync(
                connection, "tenant", GuidBigEndian.FromBytes(tenantId), actorUserId, nowUtcMs, cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
