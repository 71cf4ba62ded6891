/*
 * Writes pulled item and item-batch events into the local SQLite database, and records events that
 * could not be applied. Insert helpers fill missing payload fields with defaults and skip an id
 * that already exists. Update helpers change only the columns the payload supplies. The typed JSON
 * readers return null for absent or wrong-typed fields, which inserts turn into defaults and
 * updates treat as "keep the stored value". Writes go through ExecuteAsync on the caller's
 * connection, MalformedAsync quarantines a payload, and ConflictTypeOf with WriteConflictAsync
 * records refused writes.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Sync.Wire;
using AlsaNor.Core.Text;

namespace AlsaNor.Data.Sync;

/// <summary>
/// Applies one page of server-pulled events to the device.
/// </summary>
public sealed partial class SyncPullChannel : ISyncPullChannel
{
    /// <summary>
    /// Every gate state that stops a device pulling: the push-blocking states of
    /// <c>OutboxFlusher.PushBlockingGateStates</c> plus <c>awaiting_recovery_pull</c>.
    /// </summary>
    public static readonly FrozenSet<string> PullBlockingGateStates =
        OutboxFlusher.PushBlockingGateStates.Append("awaiting_recovery_pull").ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// SQLite primary result codes that mark a write as refused by the schema:
    /// a constraint violation and a datatype mismatch.
    /// </summary>
    private static readonly int[] RefusalErrorCodes =
    [
        19, // SQLITE_CONSTRAINT
        20  // SQLITE_MISMATCH
    ];

    /// <summary>
    /// ON CONFLICT(id) DO NOTHING makes a second insert for the same batch id a no-op, so the
    /// existing row and its row_version are kept. A missing or unreadable branch_id or item_id is
    /// bound as NULL, leaving the table's constraints to accept or refuse the row. Absent prices
    /// and quantities become 0, units_per_pack_snapshot becomes 1, and received_at_utc falls back
    /// to the event's OccurredAtUtc.
    /// </summary>
    private Task InsertItemBatchAsync(
        SqliteConnection connection,
        Guid batchId,
        PulledChange change,
        JsonElement payload,
        long rowVersion,
        long now,
        CancellationToken cancellationToken) =>
        ExecuteAsync(
            connection,
            """
            INSERT INTO item_batches (id, branch_id, item_id, batch_no, expiry_date, purchase_price,
                                      sale_price, pack_sale_price, pack_purchase_price,
                                      units_per_pack_snapshot, qty_received_base, received_at_utc,
                                      row_version, created_at_utc, updated_at_utc)
            VALUES (@id, @branch, @item, @batchNo, @expiry, @purchase, @sale, @packSale,
                    @packPurchase, @perPack, @received, @receivedAt, @rowVersion, @now, @now)
            ON CONFLICT(id) DO NOTHING;
            """,
            cancellationToken,
            ("@id", GuidBigEndian.ToBytes(batchId)),
            ("@branch", (object?)ReadIdBytes(payload, "branch_id") ?? DBNull.Value),
            ("@item", (object?)ReadIdBytes(payload, "item_id") ?? DBNull.Value),
            ("@batchNo", ReadText(payload, "batch_no") ?? string.Empty),
            ("@expiry", ReadText(payload, "expiry_date") ?? string.Empty),
            ("@purchase", ReadLong(payload, "purchase_price").GetValueOrDefault()),
            ("@sale", ReadLong(payload, "sale_price").GetValueOrDefault()),
            ("@packSale", ReadLong(payload, "pack_sale_price").GetValueOrDefault()),
            ("@packPurchase", ReadLong(payload, "pack_purchase_price").GetValueOrDefault()),
            ("@perPack", ReadLong(payload, "units_per_pack_snapshot").GetValueOrDefault(1L)),
            ("@received", ReadLong(payload, "qty_received_base").GetValueOrDefault()),
            ("@receivedAt", ReadLong(payload, "received_at_utc") ?? change.OccurredAtUtc),
            ("@rowVersion", rowVersion),
            ("@now", now));

    /// <summary>
    /// Each field is bound as DBNull when the payload lacks it, so COALESCE keeps the stored value.
    /// For example, a payload of only {"sale_price": 1500} changes sale_price alone, plus
    /// row_version and updated_at_utc, which are always overwritten. If no row has this id, nothing
    /// changes and no error is raised.
    /// </summary>
    private Task UpdateItemBatchAsync(
        SqliteConnection connection,
        byte[] key,
        JsonElement payload,
        long rowVersion,
        long now,
        CancellationToken cancellationToken) =>
        ExecuteAsync(
            connection,
            """
            UPDATE item_batches
               SET batch_no                = COALESCE(@batchNo, batch_no),
                   expiry_date             = COALESCE(@expiry, expiry_date),
                   purchase_price          = COALESCE(@purchase, purchase_price),
                   sale_price              = COALESCE(@sale, sale_price),
                   pack_sale_price         = COALESCE(@packSale, pack_sale_price),
                   pack_purchase_price     = COALESCE(@packPurchase, pack_purchase_price),
                   units_per_pack_snapshot = COALESCE(@perPack, units_per_pack_snapshot),
                   qty_received_base       = COALESCE(@received, qty_received_base),
                   received_at_utc         = COALESCE(@receivedAt, received_at_utc),
                   row_version             = @rowVersion,
                   updated_at_utc          = @now
             WHERE id = @id;
            """,
            cancellationToken,
            ("@id", key),
            ("@batchNo", (object?)ReadText(payload, "batch_no") ?? DBNull.Value),
            ("@expiry", (object?)ReadText(payload, "expiry_date") ?? DBNull.Value),
            ("@purchase", (object?)ReadLong(payload, "purchase_price") ?? DBNull.Value),
            ("@sale", (object?)ReadLong(payload, "sale_price") ?? DBNull.Value),
            ("@packSale", (object?)ReadLong(payload, "pack_sale_price") ?? DBNull.Value),
            ("@packPurchase", (object?)ReadLong(payload, "pack_purchase_price") ?? DBNull.Value),
            ("@perPack", (object?)ReadLong(payload, "units_per_pack_snapshot") ?? DBNull.Value),
            ("@received", (object?)ReadLong(payload, "qty_received_base") ?? DBNull.Value),
            ("@receivedAt", (object?)ReadLong(payload, "received_at_utc") ?? DBNull.Value),
            ("@rowVersion", rowVersion),
            ("@now", now));

    private static byte[]? ReadIdBytes(JsonElement payload, string key)
    {
        // Both the textual GUID form and the 16-byte base64 form are accepted, so a field that
        // parses in neither form yields null.
        Guid? id = ReadWireOrBaselineId(payload, key);
        // The bytes come from GuidBigEndian, the same encoding used for @id elsewhere in this
        // class, so stored references match the id columns they point to.
        return id is { } value ? GuidBigEndian.ToBytes(value) : null;
    }

    /// <summary>
    /// Returns the stored row_version and updated_at_utc of one item, or null when no row has that
    /// id. Callers can compare these against a pulled change.
    /// </summary>
    private async Task<LocalItem?> ReadLocalItemAsync(
        SqliteConnection connection,
        byte[] key,
        CancellationToken cancellationToken)
    {
        // Commands are created through WriteGate.CreateCommand, the same way ExecuteAsync creates
        // them.
        SqliteCommand command = WriteGate.CreateCommand(connection);
        await using (command.ConfigureAwait(false))
        {
            command.CommandText = "SELECT row_version, updated_at_utc FROM items WHERE id = @id;";
            command.Parameters.Add(new SqliteParameter("@id", key));

            SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using (reader.ConfigureAwait(false))
            {
                // No row means the item is unknown on this device. That case is reported as null
                // rather than as an exception.
                if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    return null;
                }

                // Column order follows the SELECT list: ordinal 0 is row_version and ordinal 1 is
                // updated_at_utc.
                return new LocalItem(reader.GetInt64(0), reader.GetInt64(1));
            }
        }
    }

    /// <summary>
    /// Fields missing from the payload get fixed defaults. The sku becomes the item id as 32 hex
    /// digits without hyphens, the base unit becomes "piece", the sale mode becomes "Pack",
    /// units_per_pack becomes 1, and prices become 0. is_active is 0 only when the payload reads as
    /// false: an absent field gives 1, while false or the number 0 gives 0. The sound key is always
    /// derived from name_ar, including when name_ar is absent.
    /// </summary>
    private Task InsertItemAsync(
        SqliteConnection connection,
        Guid itemId,
        JsonElement payload,
        long rowVersion,
        long now,
        CancellationToken cancellationToken) =>
        ExecuteAsync(
            connection,
            """
            INSERT INTO items (id, sku, name_ar, name_en, sound_key, base_unit_code, units_per_pack,
                               sale_mode, pack_sale_price, default_sale_price, is_active,
                               row_version, created_at_utc, updated_at_utc)
            VALUES (@id, @sku, @nameAr, @nameEn, @sound, @baseUnit, @perPack, @saleMode,
                    @packPrice, @unitPrice, @isActive, @rowVersion, @now, @now)
            ON CONFLICT(id) DO NOTHING;
            """,
            cancellationToken,
            ("@id", GuidBigEndian.ToBytes(itemId)),
            ("@sku", ReadText(payload, "sku") ?? itemId.ToString("N", CultureInfo.InvariantCulture)),
            ("@nameAr", ReadText(payload, "name_ar") ?? string.Empty),
            ("@sound", ArabicSoundMap.SoundKey(ReadText(payload, "name_ar"))),
            ("@nameEn", ReadText(payload, "name_en") ?? string.Empty),
            ("@baseUnit", ReadText(payload, "base_unit_code") ?? "piece"),
            ("@perPack", ReadLong(payload, "units_per_pack").GetValueOrDefault(1L)),
            ("@saleMode", ReadText(payload, "sale_mode") ?? "Pack"),
            ("@packPrice", ReadLong(payload, "pack_sale_price").GetValueOrDefault()),
            ("@unitPrice", ReadLong(payload, "default_sale_price").GetValueOrDefault()),
            ("@isActive", ReadBool(payload, "is_active") == false ? 0L : 1L),
            ("@rowVersion", rowVersion),
            ("@now", now));

    /// <summary>
    /// Only names, sound key, the two prices and is_active can be changed here. sku,
    /// base_unit_code, units_per_pack and sale_mode keep their stored values. The sound key is
    /// recomputed only when name_ar is present, which keeps it paired with the name it was derived
    /// from.
    /// </summary>
    private Task UpdateItemAsync(
        SqliteConnection connection,
        byte[] key,
        JsonElement payload,
        long rowVersion,
        long now,
        CancellationToken cancellationToken) =>
        ExecuteAsync(
            connection,
            """
            UPDATE items
               SET name_ar            = COALESCE(@nameAr, name_ar),
                   name_en            = COALESCE(@nameEn, name_en),
                   sound_key          = COALESCE(@sound, sound_key),
                   pack_sale_price    = COALESCE(@packPrice, pack_sale_price),
                   default_sale_price = COALESCE(@unitPrice, default_sale_price),
                   is_active          = COALESCE(@isActive, is_active),
                   row_version        = @rowVersion,
                   updated_at_utc     = @now
             WHERE id = @id;
            """,
            cancellationToken,
            ("@id", key),
            ("@nameAr", (object?)ReadText(payload, "name_ar") ?? DBNull.Value),
            ("@sound", ReadText(payload, "name_ar") is { } nameAr ? ArabicSoundMap.SoundKey(nameAr) : DBNull.Value),
            ("@nameEn", (object?)ReadText(payload, "name_en") ?? DBNull.Value),
            ("@packPrice", (object?)ReadLong(payload, "pack_sale_price") ?? DBNull.Value),
            ("@unitPrice", (object?)ReadLong(payload, "default_sale_price") ?? DBNull.Value),
            ("@isActive", ReadBool(payload, "is_active") is bool active ? (active ? 1L : 0L) : DBNull.Value),
            ("@rowVersion", rowVersion),
            ("@now", now));

    /// <summary>
    /// Quarantines one pulled event with its whole payload and increments the page's Malformed
    /// count. moneyImpactMinor is stored as an absolute amount.
    /// </summary>
    private async Task MalformedAsync(
        SqliteConnection connection,
        string entityType,
        PulledChange change,
        long now,
        PageApplication result,
        string code,
        string reason,
        long moneyImpactMinor,
        CancellationToken cancellationToken)
    {
        result.Malformed++;
        // The warning carries the event id, entity type and reason, but not the payload, which
        // goes only to the quarantine row.
        _log.LogWarning(
            "sync.pull: event {EventId} ({EntityType}) was not applied. {Reason} It is quarantined with its payload, which is the only copy of it on this device.",
            change.EventId,
            entityType,
            reason);

        // A null payload is stored as an empty string. Its hash and byte count are then taken over
        // that empty string, so the row stays consistent.
        string payload = change.PayloadJson ?? string.Empty;
        // The SHA-256 and UTF-8 byte count describe exactly the payload string stored with them.
        await ExecuteAsync(
            connection,
            QuarantinePulledEventSql,
            cancellationToken,
            ("@id", GuidBigEndian.ToBytes(Ids.NewId())),
            ("@eventId", EventKeyOf(change)),
            ("@txnId", change.TxnId ?? string.Empty),
            ("@ledgerClass", LedgerClassOf(change)),
            ("@entityType", entityType),
            ("@code", code),
            ("@detail", reason),
            ("@payload", payload),
            ("@sha256", CanonicalJsonBuilder.Sha256Base64(payload)),
            ("@bytes", (long)Encoding.UTF8.GetByteCount(payload)),
            ("@money", moneyImpactMinor == long.MinValue ? long.MaxValue : Math.Abs(moneyImpactMinor)),
            ("@now", now)).ConfigureAwait(false);
    }

    /// <summary>
    /// An event id that does not parse as a GUID is stored under Guid.Empty instead of raising an
    /// error, so quarantining never fails on the id.
    /// </summary>
    private static byte[] EventKeyOf(PulledChange change) =>
        GuidBigEndian.ToBytes(Guid.TryParse(change.EventId, out Guid eventId) ? eventId : Guid.Empty);

    /// <summary>
    /// Any ledger class other than "money", "master" or "audit", including null, is recorded as
    /// "master". For example, "cash" becomes "master".
    /// </summary>
    private static string LedgerClassOf(PulledChange change) =>
        change.LedgerClass is "money" or "master" or "audit" ? change.LedgerClass : "master";

    /// <summary>
    /// Works on the extended result code, which separates constraint kinds that share primary code
    /// 19. Any extended code not listed here maps to "ValidationRejected".
    /// </summary>
    private static string ConflictTypeOf(SqliteException refusal) =>
        refusal.SqliteExtendedErrorCode switch
        {
            787 => "MissingForeignKey", // SQLITE_CONSTRAINT_FOREIGNKEY
            1555 or 2067 => "DuplicateKey", // SQLITE_CONSTRAINT_PRIMARYKEY, SQLITE_CONSTRAINT_UNIQUE
            _ => "ValidationRejected"
        };

    /// <summary>
    /// Records the server's side of a conflict: its payload and OccurredAtUtc. The local side is
    /// represented only by localUpdatedAtUtc, and local_payload is an empty string. Rows start with
    /// is_reviewed set to 0.
    /// </summary>
    private Task WriteConflictAsync(
        SqliteConnection connection,
        string entityType,
        byte[] entityId,
        string conflictType,
        PulledChange change,
        long? localUpdatedAtUtc,
        long now,
        string serverMessage,
        CancellationToken cancellationToken) =>
        ExecuteAsync(
            connection,
            """
            INSERT INTO sync_conflicts
                (id, detected_at_utc, entity_type, entity_id, outbox_sequence, conflict_type,
                 local_payload, server_payload, local_updated_at_utc, server_updated_at_utc,
                 server_message, is_reviewed, created_at_utc)
            VALUES
                (@id, @now, @entityType, @entityId, NULL, @conflictType,
                 '', @server, @localAt, @serverAt, @message, 0, @now);
            """,
            cancellationToken,
            ("@id", GuidBigEndian.ToBytes(Ids.NewId())),
            ("@now", now),
            ("@entityType", entityType),
            ("@entityId", entityId),
            ("@conflictType", conflictType),
            ("@server", change.PayloadJson ?? string.Empty),
            ("@localAt", (object?)localUpdatedAtUtc ?? DBNull.Value),
            ("@serverAt", change.OccurredAtUtc),
            ("@message", serverMessage));

    /// <summary>
    /// Binds each name/value pair as a SqliteParameter and runs the statement. A value cannot be
    /// null here, so callers pass DBNull.Value for SQL NULL.
    /// </summary>
    private static async Task ExecuteAsync(
        SqliteConnection connection,
        string sql,
        CancellationToken cancellationToken,
        params (string Name, object Value)[] parameters)
    {
        SqliteCommand command = WriteGate.CreateCommand(connection);
        await using (command.ConfigureAwait(false))
        {
            command.CommandText = sql;
            // Parameters are matched by name, so their order in the call does not matter. Every
            // @name in the SQL still needs a pair.
            foreach ((string name, object value) in parameters)
            {
                command.Parameters.Add(new SqliteParameter(name, value));
            }

            // The affected-row count is discarded, so an UPDATE or ignored INSERT that touches no
            // row completes without any signal.
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Accepts an id either as any string Guid.TryParse understands or as base64 of exactly 16
    /// bytes read big-endian. Non-string values such as numbers yield null.
    /// </summary>
    private static Guid? ReadWireOrBaselineId(JsonElement payload, string key)
    {
        if (payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty(key, out JsonElement value)
            || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        // Textual parsing is tried first, so a string that is a valid GUID is never treated as
        // base64.
        if (Guid.TryParse(value.GetString(), out Guid parsed))
        {
            return parsed;
        }

        // Base64 that decodes to any length other than 16 bytes, such as 12, is rejected, because
        // a GUID needs exactly 16 bytes.
        if (!value.TryGetBytesFromBase64(out byte[]? bytes) || bytes.Length != 16)
        {
            return null;
        }

        return GuidBigEndian.FromBytes(bytes);
    }

    /// <summary>
    /// Converts an optional id to big-endian bytes, passing null through unchanged.
    /// </summary>
    private static byte[]? ToBytesOrNull(Guid? id) =>
        id is { } value ? GuidBigEndian.ToBytes(value) : null;

    /// <summary>
    /// Only JSON numbers that fit in Int64 are returned. The string "15", the fraction 1.5 and JSON
    /// null all give null.
    /// </summary>
    private static long? ReadLong(JsonElement payload, string key)
    {
        if (payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty(key, out JsonElement value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt64(out long number))
        {
            return null;
        }

        return number;
    }

    /// <summary>
    /// Accepts true/false, or an integer where any non-zero value means true. For example, 2 gives
    /// true, 0 gives false, and the string "true" gives null.
    /// </summary>
    private static bool? ReadBool(JsonElement payload, string key)
    {
        if (payload.ValueKind != JsonValueKind.Object || !payload.TryGetProperty(key, out JsonElement value))
        {
            return null;
        }

        if (value.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            return value.GetBoolean();
        }

        // A fraction such as 0.5 fails TryGetInt64 and gives null instead of being rounded.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out long number))
        {
            return null;
        }

        return number != 0L;
    }

    /// <summary>
    /// Only JSON strings are returned. A number, or a field whose value is JSON null, gives null,
    /// which inserts replace with a default and updates treat as "keep the stored value". An empty
    /// string is returned as is and does overwrite in updates.
    /// </summary>
    private static string? ReadText(JsonElement payload, string key)
    {
        if (payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty(key, out JsonElement value)
            || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    private readonly partial record struct LocalCashSession(
        string Status,
        long UpdatedAtUtc,
        long? CountedCashAmount,
        long? VarianceAmount);
}
