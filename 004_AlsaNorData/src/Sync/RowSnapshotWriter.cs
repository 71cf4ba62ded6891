using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

using Microsoft.Data.Sqlite;

using AlsaNor.Core.Ids;
using AlsaNor.Core.Sync;
using AlsaNor.Data.Sales;

namespace AlsaNor.Data.Sync;

/// <summary>
/// Queues full-row snapshots of the master tables <see cref="RowSnapshots"/> names and,
/// on flush, appends each as a "master" upsert-snapshot row to the outbox.
/// </summary>
/// <remarks>
/// Snapshot-then-flush: <see cref="QueueAsync"/> only RECORDS the row's identity per
/// connection; <see cref="FlushAsync"/> re-reads the rows and appends them, while
/// <see cref="Discard"/> drops the recorded queue without appending anything.
/// </remarks>
public static class RowSnapshotWriter
{
    /// <summary>
    /// The queue is keyed weakly by connection, so a connection that is collected takes its pending
    /// rows with it, and no explicit cleanup is needed.
    /// </summary>
    private static readonly ConditionalWeakTable<SqliteConnection, Pending> Queues = [];

    /// <summary>
    /// Queues the row's snapshot for the next flush — duplicates per table and id collapse,
    /// so editing the same record twice before a flush still queues one snapshot. While a
    /// flush is running on the connection, writes arising from it queue nothing.
    /// </summary>
    public static void Queue(SqliteConnection connection, string table, Guid id, OutboxContext context)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(context);

        // Tables outside the snapshot set, and the empty id, are ignored silently rather than
        // rejected.
        if (!RowSnapshots.Tables.Contains(table) || id == Guid.Empty)
        {
            return;
        }

        Pending pending = Queues.GetOrCreateValue(connection);

        // Outbox appends made by a running flush would otherwise re-queue rows while the flush is
        // iterating over them.
        if (pending.Flushing)
        {
            return;
        }

        // The linear scan keeps the first context queued for a row; a later duplicate is dropped,
        // including its actor and time.
        foreach ((string queuedTable, Guid queuedId, _) in pending.Rows)
        {
            if (queuedId == id && string.Equals(queuedTable, table, StringComparison.Ordinal))
            {
                return;
            }
        }

        pending.Rows.Add((table, id, context));
    }

    /// <summary>
    /// Reads the device identity on the current connection and queues the row for the flush.
    /// Best-effort: an unreadable identity simply queues nothing rather than failing.
    /// </summary>
    public static async Task QueueAsync(
        SqliteConnection connection,
        string table,
        Guid id,
        Guid actorUserId,
        long nowUtcMs,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);

        try
        {
            (Guid deviceId, Guid branchId, _, Guid dbInstanceId, string deviceWireId) =
                await SaleContextReader.ReadDeviceIdentityAsync(connection, cancellationToken).ConfigureAwait(false);

            Queue(
                connection,
                table,
                id,
                new OutboxContext(deviceId, deviceWireId, branchId, dbInstanceId, Ids.NewId(), nowUtcMs, actorUserId));
        }
        catch (InvalidOperationException)
        {
        }
        catch (SqliteException)
        {
        }
    }

    /// <summary>
    /// Re-reads each recorded row NOW and appends its snapshot to the outbox. A row deleted
    /// between queueing and flushing is skipped silently. The queue is cleared afterwards,
    /// except for rows whose read or append failed, which stay queued for the next flush.
    /// </summary>
    public static async Task FlushAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        // An unknown connection, or an empty queue, returns without setting the flushing flag.
        if (!Queues.TryGetValue(connection, out Pending? pending) || pending.Rows.Count == 0)
        {
            return;
        }

        pending.Flushing = true;
        var failed = new List<(string Table, Guid Id, OutboxContext Context)>();

        try
        {
            // The loop iterates over a copy, so the live list is not enumerated while writes
            // happen.
            foreach ((string table, Guid id, OutboxContext context) in pending.Rows.ToArray())
            {
                try
                {
                    string? payload = await ReadRowJsonAsync(connection, table, id, cancellationToken).ConfigureAwait(false);

                    if (payload is null)
                    {
                        // A row deleted since it was queued reads back as null and is skipped.
                        continue;
                    }

                    await OutboxWriter.AppendAsync(
                        connection,
                        context,
                        new OutboxRow(
                            Id: Ids.NewId(),
                            EntityType: table,
                            EntityId: id,
                            Operation: OutboxOperation.Insert,
                            LedgerClass: "master",
                            ParentType: table,
                            ParentId: id,
                            PayloadJson: payload,
                            DependsOn: [],
                            Priority: 100),
                        cancellationToken).ConfigureAwait(false);
                }
                catch (SqliteException)
                {
                    // A failed read or append keeps the row queued for the next flush.
                    failed.Add((table, id, context));
                }
                catch (JsonException)
                {
                }
            }
        }
        finally
        {
            // The queue is cleared even when the flush is cancelled or throws, so rows left
            // unflushed are lost until they are edited again; rows whose read or append
            // failed are queued again.
            pending.Rows.Clear();
            pending.Rows.AddRange(failed);
            pending.Flushing = false;
        }
    }

    /// <summary>
    /// The synchronous path cannot append to the outbox; it drops the recorded queue.
    /// </summary>
    public static void Flush(SqliteConnection connection)
    {
        Discard(connection);
    }

    /// <summary>
    /// Clears the recorded queue without a flush.
    /// </summary>
    public static void Discard(SqliteConnection connection)
    {
        if (Queues.TryGetValue(connection, out Pending? pending))
        {
            pending.Rows.Clear();
        }
    }

    /// <summary>
    /// Reads one row back as UTF-8 JSON: columns in table order, limited to the columns
    /// <see cref="RowSnapshots"/> lets travel for the table.
    /// </summary>
    public static async Task<string?> ReadRowJsonAsync(
        SqliteConnection connection,
        string table,
        Guid id,
        CancellationToken cancellationToken)
    {
        // The table name is concatenated into the SQL below, so only names in the snapshot set may
        // reach it.
        if (!RowSnapshots.Tables.Contains(table))
        {
            return null;
        }

        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM " + table + " WHERE id = @id;";
        // Ids are stored as big-endian GUID bytes, so the parameter must use that same byte form.
        command.Parameters.AddWithValue("@id", GuidBigEndian.ToBytes(id));

        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        using var buffer = new MemoryStream();
        using var writer = new Utf8JsonWriter(buffer);
        writer.WriteStartObject();

        for (int ordinal = 0; ordinal < reader.FieldCount; ordinal++)
        {
            string name = reader.GetName(ordinal);

            if (!RowSnapshots.Travels(table, name))
            {
                continue;
            }

            writer.WritePropertyName(name);

            if (reader.IsDBNull(ordinal))
            {
                writer.WriteNullValue();
                continue;
            }

            switch (reader.GetValue(ordinal))
            {
                case long value:
                    writer.WriteNumberValue(value);
                    break;
                case double value:
                    writer.WriteNumberValue(value);
                    break;
                case byte[] value:
                    // GUIDs and blobs alike: base64 is the wire's byte form.
                    writer.WriteBase64StringValue(value);
                    break;
                default:
                    // Text and any other storage type are written as invariant-culture strings, so
                    // the output does not depend on the machine's locale.
                    writer.WriteStringValue(Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture));
                    break;
            }
        }

        writer.WriteEndObject();
        writer.Flush();

        // The writer is flushed first; otherwise the buffer may be missing its tail.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>
    /// Pending snapshot-queue state of one connection: the recorded rows, and
    /// <see cref="Flushing"/> while a flush is running.
    /// </summary>
    private sealed class Pending
    {
        public List<(string Table, Guid Id, OutboxContext Context)> Rows { get; } = [];
        public bool Flushing { get; set; }
    }
}
