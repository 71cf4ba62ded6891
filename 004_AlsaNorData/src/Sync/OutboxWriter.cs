using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Sync;

namespace AlsaNor.Data.Sync;

/// <summary>
/// Appends one row to <c>outbox_messages</c> on the caller's (gated) connection, inside the caller's
/// transaction: the next <c>device_seq</c> of this device's chain, the hybrid logical clock stamp, and the
/// row hash over the predecessor's (<see cref="OutboxHashChain"/>), then moves the chain head and the HLC
/// high-water mark in <c>sync_gate</c>.
/// </summary>
public static class OutboxWriter
{
    private const string ReadHeadSql =
        "SELECT last_device_seq, last_row_hash, hlc_last_ms, hlc_counter FROM sync_gate WHERE id = 1;";

    private const string InsertSql = """
        INSERT INTO outbox_messages
            (message_id, txn_id, chain_device_id, db_instance_id, device_seq, idempotency_key, hlc,
             occurred_at_utc, entity_type, entity_id, operation, ledger_class, payload, depends_on,
             prev_hash, row_hash, row_hash_ver, actor_user_id, created_at_utc, updated_at_utc)
        VALUES
            (@messageId, @txnId, @deviceId, @dbInstanceId, @deviceSeq, @idempotencyKey, @hlc,
             @now, @entityType, @entityId, @operation, @ledgerClass, @payload, @dependsOn,
             @prevHash, @rowHash, @rowHashVer, @actor, @now, @now);
        """;

    private const string MoveHeadSql = """
        UPDATE sync_gate
           SET last_device_seq = @deviceSeq, last_row_hash = @rowHash,
               hlc_last_ms = @hlcMs, hlc_counter = @hlcCounter, updated_at_utc = @now
         WHERE id = 1;
        """;

    /// <summary>Appends <paramref name="row"/> under <paramref name="context"/>.</summary>
    /// <exception cref="InvalidOperationException">The <c>sync_gate</c> row is missing.</exception>
    public static async Task AppendAsync(
        SqliteConnection connection, OutboxContext context, OutboxRow row, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(row);

        long lastSeq, lastMs;
        int lastCounter;
        string prevHash;
        await using (var read = WriteGate.CreateCommand(connection))
        {
            read.CommandText = ReadHeadSql;
            await using var reader = await read.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                throw new InvalidOperationException("sync_gate row 1 is missing; the database was never seeded.");
            }

            lastSeq = reader.GetInt64(0);
            prevHash = reader.GetString(1);
            lastMs = reader.GetInt64(2);
            lastCounter = reader.GetInt32(3);
        }

        // The clock never runs backwards on the chain: the stamp is the later of now and the last
        // stamp, the counter breaking ties.
        long hlcMs = Math.Max(context.NowUtcMs, lastMs);
        int hlcCounter = hlcMs == lastMs ? lastCounter + 1 : 0;
        string hlc = string.Create(
            CultureInfo.InvariantCulture, $"{hlcMs:D13}.{hlcCounter:D5}.{context.DeviceId:N}");
        long deviceSeq = lastSeq + 1;

        var envelope = new OutboxEnvelope
        {
            Id = row.Id,
            EntityType = row.EntityType,
            EntityId = row.EntityId,
            Operation = row.Operation,
            PayloadJson = row.PayloadJson,
            DeviceId = context.DeviceId,
            DbInstanceId = context.DbInstanceId,
            DeviceSeq = deviceSeq,
            TxnId = context.TxnId,
            HlcPhysicalMs = hlcMs,
            HlcLogical = hlcCounter,
        };
        string rowHash = OutboxHashChain.ComputeHash(prevHash, envelope);

        await using (var insert = WriteGate.CreateCommand(connection))
        {
            insert.CommandText = InsertSql;
            insert.Parameters.Add(Blob("@messageId", row.Id));
            insert.Parameters.Add(new SqliteParameter("@txnId", WireId.Txn(context.TxnId)));
            insert.Parameters.Add(Blob("@deviceId", context.DeviceId));
            insert.Parameters.Add(Blob("@dbInstanceId", context.DbInstanceId));
            insert.Parameters.Add(new SqliteParameter("@deviceSeq", deviceSeq));
            insert.Parameters.Add(new SqliteParameter("@idempotencyKey", row.Id.ToString("D")));
            insert.Parameters.Add(new SqliteParameter("@hlc", hlc));
            insert.Parameters.Add(new SqliteParameter("@now", context.NowUtcMs));
            insert.Parameters.Add(new SqliteParameter("@entityType", row.EntityType));
            insert.Parameters.Add(Blob("@entityId", row.EntityId));
            insert.Parameters.Add(new SqliteParameter("@operation", row.Operation.ToString()));
            insert.Parameters.Add(new SqliteParameter("@ledgerClass", row.LedgerClass));
            insert.Parameters.Add(new SqliteParameter("@payload", row.PayloadJson));
            insert.Parameters.Add(new SqliteParameter(
                "@dependsOn", JsonSerializer.Serialize(row.DependsOn.Select(id => id.ToString("D")))));
            insert.Parameters.Add(new SqliteParameter("@prevHash", prevHash));
            insert.Parameters.Add(new SqliteParameter("@rowHash", rowHash));
            insert.Parameters.Add(new SqliteParameter("@rowHashVer", OutboxHashChain.PreimageVersion));
            insert.Parameters.Add(context.ActorUserId == Guid.Empty
                ? new SqliteParameter("@actor", SqliteType.Blob) { Value = DBNull.Value }
                : Blob("@actor", context.ActorUserId));
            await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await using var move = WriteGate.CreateCommand(connection);
        move.CommandText = MoveHeadSql;
        move.Parameters.Add(new SqliteParameter("@deviceSeq", deviceSeq));
        move.Parameters.Add(new SqliteParameter("@rowHash", rowHash));
        move.Parameters.Add(new SqliteParameter("@hlcMs", hlcMs));
        move.Parameters.Add(new SqliteParameter("@hlcCounter", hlcCounter));
        move.Parameters.Add(new SqliteParameter("@now", context.NowUtcMs));
        await move.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static SqliteParameter Blob(string name, Guid id) =>
        new(name, SqliteType.Blob) { Value = GuidBigEndian.ToBytes(id) };
}
