/*
 * Applies one whole-row copy pulled from the server to the local SQLite database. ApplyCopyAsync
 * runs a series of gates before writing: a readable id, known columns, not this device's own row,
 * no unconfirmed local outbox change, not a seeded reference row, and every foreign-key parent
 * present. Only then does it build an upsert from the columns that travel. Each outcome increments
 * one counter on the shared PageApplication. Rows that cannot be applied become recorded conflicts
 * or malformed entries instead of exceptions. ExistsAsync backs the row-existence checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Sync;
using AlsaNor.Core.Sync.Wire;

namespace AlsaNor.Data.Sync;

// What comes back down: the rows other devices have written, applied to this one and recorded as a
// change list so the next upload skips them.
public sealed partial class SyncPullChannel : ISyncPullChannel
{
    // A whole-row copy someone else wrote; COPY it down.
    //
    // A change that cannot be applied is RECORDED, not thrown. A throw would back the cursor off
    // to the same change forever, and one server the device can never satisfy would wedge it for
    // good.
    private async Task ApplyCopyAsync(
        SqliteConnection connection,
        PulledChange change,
        JsonElement payload,
        long now,
        PageApplication result,
        CancellationToken cancellationToken)
    {
        // The entity type is used directly as the SQL table name in the statements below.
        var table = change.EntityType;

        // The payload's `id` is where the row's primary key travels (§4.3): there is no other
        // place a copy can get its identity from.
        if (payload.ValueKind != JsonValueKind.Object || ReadWireOrBaselineId(payload, "id") is not Guid id)
        {
            // A payload that is not an object, or has no readable id, is recorded through
            // MalformedAsync instead of throwing.
            await MalformedAsync(connection, table, change, now, result, "pull_payload_incomplete",
                "it is a whole-row copy of " + table + " with no readable `id`.", 0L, cancellationToken).ConfigureAwait(false);
            return;
        }

        // These big-endian bytes are the form bound as the id parameter and matched against outbox
        // entity_id.
        var entityId = GuidBigEndian.ToBytes(id);
        var columns = await TableColumnsAsync(connection, table, cancellationToken).ConfigureAwait(false);
        // A table for which no columns are found is only counted as Unprojected, and nothing is
        // written.
        if (columns.Count == 0)
        {
            result.Unprojected++;
            return;
        }

        // This device's own devices row is never overwritten from the server, so a copy of it
        // counts as already present.
        if (string.Equals(table, "devices", StringComparison.Ordinal)
            && await ExistsAsync(connection, "SELECT 1 FROM devices WHERE id = @id AND is_this_device = 1 LIMIT 1;",
                cancellationToken, ("@id", entityId)).ConfigureAwait(false))
        {
            result.RowAlreadyPresent++;
            return;
        }

        // An outbox message in Pending, InFlight, Failed or Buffered status for this entity marks
        // a local change not yet confirmed, so the local row is kept. Only entity_id is compared,
        // not the table.
        if (await ExistsAsync(connection, "SELECT 1 FROM outbox_messages\r\n WHERE entity_id = @entityId\r\n   AND status IN ('Pending','InFlight','Failed','Buffered')\r\n LIMIT 1;",
                cancellationToken, ("@entityId", entityId)).ConfigureAwait(false))
        {
            result.RowAlreadyPresent++;
            return;
        }

        if (await IsSeededReferenceRowHeldHereAsync(connection, table, payload, entityId, cancellationToken).ConfigureAwait(false))
        {
            result.RowAlreadyPresent++;
            return;
        }

        // Every foreign key is checked before anything is written. Keys whose value is missing,
        // not a string, or not base64 of exactly 16 bytes are not checked. Self-references are
        // also skipped, so a row naming a row of its own table is not blocked.
        foreach (var (column, parent) in await ForeignKeysAsync(connection, table, cancellationToken).ConfigureAwait(false))
        {
            if (!payload.TryGetProperty(column, out var value)
                || value.ValueKind != JsonValueKind.String
                || !TryBase64(value.GetString(), out var decoded)
                || decoded.Length != 16
                || string.Equals(parent, table, StringComparison.Ordinal))
            {
                continue;
            }

            var parentId = GuidBigEndian.FromBytes(decoded);
            if (await ParentExistsAsync(connection, parent, parentId, cancellationToken).ConfigureAwait(false))
                continue;

            // An unknown parent device may be adopted in place. The row becomes a conflict only if
            // that adoption reports failure.
            if (string.Equals(parent, "devices", StringComparison.Ordinal)
                && await AdoptUnknownDeviceAsync(connection, parentId, cancellationToken).ConfigureAwait(false))
            {
                continue;
            }

            // The first missing parent records a MissingForeignKey conflict and ends the apply, so
            // later keys are not examined.
            await WriteConflictAsync(connection, table, entityId, "MissingForeignKey", change, null, now,
                "no " + parent + " row on this device for " + table + "." + column, cancellationToken).ConfigureAwait(false);
            result.ConflictsRaised++;
            _log.LogWarning("sync.pull: a {Table} row names a {Parent} row this device has never seen; it was not applied.", table, parent);
            return;
        }

        var names = new List<string>();
        var values = new List<object?>();
        // Only properties that are both columns here and allowed to travel are kept. Names and
        // values stay index-aligned.
        foreach (var property in payload.EnumerateObject())
        {
            if (columns.TryGetValue(property.Name, out var sqlType) && RowSnapshots.Travels(table, property.Name))
            {
                names.Add(property.Name);
                values.Add(ToSqliteValue(property.Value, sqlType));
            }
        }

        // Update-only tables leave before the devices flag and username adjustments are made.
        if (RowSnapshots.UpdateOnlyTables.Contains(table))
        {
            await ApplyUpdateOnlyRowAsync(connection, table, entityId, names, values, now, result, cancellationToken).ConfigureAwait(false);
            return;
        }

        // A pulled devices row is stored with is_this_device set to 0, so it can never claim to be
        // this device.
        if (string.Equals(table, "devices", StringComparison.Ordinal) && columns.ContainsKey("is_this_device"))
        {
            names.Add("is_this_device");
            values.Add(0L);
        }

        // If another live app_users row already holds the username, the last four id bytes are
        // appended in hex. For example, "anna" with id bytes ending 0A 0B 0C 0D becomes
        // "anna-0A0B0C0D".
        var usernameIndex = string.Equals(table, "app_users", StringComparison.Ordinal) ? names.IndexOf("username") : -1;
        if (usernameIndex >= 0
            && values[usernameIndex] is string username
            && await ExistsAsync(connection, "SELECT 1 FROM app_users WHERE username = @username AND id <> @id AND is_deleted = 0 LIMIT 1;",
                cancellationToken, ("@username", username), ("@id", entityId)).ConfigureAwait(false))
        {
            values[usernameIndex] = username + "-" + Convert.ToHexString(entityId, 12, 4);
        }

        var columnList = string.Join(", ", names);
        var parameterList = string.Join(", ", names.Select((string _, int i) => "@p" + i.ToString(CultureInfo.InvariantCulture)));
        // The conflict update leaves id, is_this_device and created_at_utc as they are. When only
        // those columns arrived, the statement falls back to DO NOTHING.
        var updates = string.Join(", ", names
            .Where(n => n != "id" && n != "is_this_device" && n != "created_at_utc")
            .Select(n => n + " = excluded." + n));
        var sql = updates.Length == 0
            ? "INSERT INTO " + table + " (" + columnList + ") VALUES (" + parameterList + ") ON CONFLICT(id) DO NOTHING;"
            : "INSERT INTO " + table + " (" + columnList + ") VALUES (" + parameterList + ") ON CONFLICT(id) DO UPDATE SET " + updates + ";";

        // Read before the write, so a failure can be told apart as replacing an existing row or
        // inserting a new one.
        var rowExisted = await ParentExistsAsync(connection, table, GuidBigEndian.FromBytes(entityId), cancellationToken).ConfigureAwait(false);
        try
        {
            await ExecuteRowAsync(connection, sql, values, cancellationToken).ConfigureAwait(false);
            result.MasterApplied++;
        }
        catch (SqliteException ex) when (rowExisted)
        {
            // A failed replacement keeps the local row and counts it as already present, not as a
            // conflict.
            _log.LogInformation(ex, "sync.pull: a whole-row copy of {Table} could not replace the row here; it stays.", table);
            result.RowAlreadyPresent++;
        }
        catch (SqliteException ex)
        {
            // A failed insert of a new row becomes a ValidationRejected conflict carrying the
            // SQLite error code.
            await WriteConflictAsync(connection, table, entityId, "ValidationRejected", change, null, now,
                "this device's schema refused a " + table + " row: " + ex.SqliteErrorCode.ToString(CultureInfo.InvariantCulture),
                cancellationToken).ConfigureAwait(false);
            result.ConflictsRaised++;
        }
    }

    /// <summary>Whether `sql` returns a row, read from the write connection; `sql` carries `@params`.</summary>
    private static async Task<bool> ExistsAsync(
        SqliteConnection connection,
        string sql,
        CancellationToken cancellationToken,
        params (string Name, object? Value)[] parameters)
    {
        // The command comes from WriteGate on the write connection. A non-null scalar means at
        // least one row matched, because the callers' queries select the constant 1.
        var command = WriteGate.CreateCommand(connection);
        await using (command.ConfigureAwait(false))
        {
            command.CommandText = sql;
            foreach (var (name, value) in parameters)
            {
                command.Parameters.Add(new SqliteParameter(name, value));
            }

            return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) != null;
        }
    }
}
