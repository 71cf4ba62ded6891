using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using AlsaNor.Core;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Inventory;
using AlsaNor.Core.Sync;
using AlsaNor.Core.Sync.Wire;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Search;

namespace AlsaNor.Data.Sync;

public sealed partial class SyncPullChannel : ISyncPullChannel
{
    async Task ApplyGuardedAsync(SqliteConnection connection, PulledChange change, IReadOnlySet<string> lineage, long now, PageApplication result, string source, CancellationToken cancellationToken)
    {
        var before = result.Snapshot();
        await ExecuteAsync(connection, "SAVEPOINT pull_one;", cancellationToken).ConfigureAwait(false);
        try
        {
            await ApplyOneAsync(connection, change, lineage, now, result, source, cancellationToken).ConfigureAwait(false);
            await ExecuteAsync(connection, "RELEASE pull_one;", cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (SqliteException sql) when (Array.IndexOf(RefusalErrorCodes, sql.SqliteErrorCode) >= 0)
        {
            // The savepoint lets this one refused event be dropped while the rest of the page
            // is still applied.
            await ExecuteAsync(connection, "ROLLBACK TO pull_one;", CancellationToken.None).ConfigureAwait(false);
            await ExecuteAsync(connection, "RELEASE pull_one;", CancellationToken.None).ConfigureAwait(false);

            result.RestoreTo(before);
            result.Refused++;
            await WriteConflictAsync(connection,
                string.IsNullOrEmpty(change.EntityType) ? "Unknown" : change.EntityType,
                EventKeyOf(change), ConflictTypeOf(sql), change, null, now,
                "the database refused this event (SQLite "
                + sql.SqliteErrorCode.ToString(CultureInfo.InvariantCulture) + "/"
                + sql.SqliteExtendedErrorCode.ToString(CultureInfo.InvariantCulture)
                + ") and it was rolled back on its own; nothing will re-deliver it. "
                + "It is filed under its EVENT id, which is also the key that finds it in the cloud's event log.",
                CancellationToken.None).ConfigureAwait(false);
            result.ConflictsRaised++;
            _log.LogWarning(sql,
                "sync.pull: the database refused event {EventId} ({EntityType}); it was rolled back on its own "
                + "and the rest of the page was applied. Error {Code}/{Extended}.",
                change.EventId, change.EntityType, sql.SqliteErrorCode, sql.SqliteExtendedErrorCode);
        }
    }

    async Task ApplyOneAsync(SqliteConnection connection, PulledChange change, IReadOnlySet<string> lineage, long now, PageApplication result, string source, CancellationToken cancellationToken)
    {
        // The event id is the idempotency key; the sequence and the cursor only order the log,
        // they do not say whether it was applied.
        if (!Guid.TryParse(change.EventId, out var eventUuid))
        {
            _log.LogWarning("sync.pull: event id {EventId} is not a UUID; the change was not applied.", change.EventId);
            result.Malformed++;
            return;
        }

        var eventKey = GuidBigEndian.ToBytes(eventUuid);
        if (await ExistsAsync(connection, SeenSql, cancellationToken, ("@eventId", eventKey)).ConfigureAwait(false))
        {
            result.AlreadySeen++;
            return;
        }

        // A device-origin event with no device id, or one written from this device's own
        // lineage, is an echo: it is recorded but not projected again.
        var origin = change.Origin;
        if (origin is not null
            && string.Equals(origin.Kind, "device", StringComparison.Ordinal)
            && (string.IsNullOrEmpty(origin.DeviceId) || lineage.Contains(origin.DeviceId)))
        {
            result.OwnEchoes++;
        }
        else
        {
            await ProjectAsync(connection, change, now, result, cancellationToken).ConfigureAwait(false);
        }

        await RecordAppliedAsync(connection, change, eventKey, now, source, cancellationToken).ConfigureAwait(false);
        result.Recorded++;
    }
    async Task ProjectAsync(SqliteConnection connection, PulledChange change, long now, PageApplication result, CancellationToken cancellationToken)
    {
        JsonElement payload;
        try
        {
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(change.PayloadJson) ? "{}" : change.PayloadJson);
            payload = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            // A payload that is not JSON is reported apart from a payload carrying no id.
            var entity = string.IsNullOrEmpty(change.EntityType) ? "Unknown" : change.EntityType;
            await MalformedAsync(connection, entity, change, now, result, "pull_payload_not_json", "its payload is not JSON, so no arm could read it.", 0, cancellationToken).ConfigureAwait(false);
            return;
        }

        // A single-entity snapshot addresses a whole table, so it is matched here, before the switch.
        if (RowSnapshots.IsSnapshotOf(change.EntityType))
        {
            await ApplyRowSnapshotAsync(connection, change, payload, now, result, cancellationToken).ConfigureAwait(false);
            return;
        }

        switch (SyncEntityNames.TableFor(change.EntityType))
        {
            case "customers":
                await ApplyCustomerAsync(connection, change, payload, now, result, cancellationToken).ConfigureAwait(false);
                return;
            case "customer_payments":
                await ApplyCustomerPaymentAsync(connection, change, payload, now, result, cancellationToken).ConfigureAwait(false);
                return;
            case "cash_sessions":
                await ApplyCashSessionAsync(connection, change, payload, now, result, cancellationToken).ConfigureAwait(false);
                return;
            case "expense_categories":
                await ApplyExpenseCategoryAsync(connection, change, payload, now, result, cancellationToken).ConfigureAwait(false);
                return;
            case "expenses":
                await ApplyExpenseAsync(connection, change, payload, now, result, cancellationToken).ConfigureAwait(false);
                return;
            case "employee_advances":
                await ApplyEmployeeAdvanceAsync(connection, change, payload, now, result, cancellationToken).ConfigureAwait(false);
                return;
            case "sales":
                await ApplySaleAsync(connection, change, payload, now, result, cancellationToken).ConfigureAwait(false);
                return;
            case "sale_lines":
                await ApplySaleLineAsync(connection, change, payload, now, result, cancellationToken).ConfigureAwait(false);
                return;
            case "sale_payments":
                await ApplySalePaymentAsync(connection, change, payload, now, result, cancellationToken).ConfigureAwait(false);
                return;
            case "sale_returns":
                await ApplySaleReturnAsync(connection, change, payload, now, result, cancellationToken).ConfigureAwait(false);
                return;
            case "sale_return_lines":
                await ApplySaleReturnLineAsync(connection, change, payload, now, result, cancellationToken).ConfigureAwait(false);
                return;
            case "cash_movements":
                await ApplyCashMovementAsync(connection, change, payload, now, result, cancellationToken).ConfigureAwait(false);
                return;
            case "items":
                await ApplyItemAsync(connection, change, payload, now, result, cancellationToken).ConfigureAwait(false);
                return;
            case "item_batches":
                await ApplyItemBatchAsync(connection, change, payload, now, result, cancellationToken).ConfigureAwait(false);
                return;
            case "stock_movements":
                await ApplyStockMovementAsync(connection, change, payload, now, result, cancellationToken).ConfigureAwait(false);
                return;
            default:
                // A table that row snapshots cover is left to them.
                var reference = SyncEntityNames.TableFor(change.EntityType);
                if (reference is not null && RowSnapshots.Tables.Contains(reference))
                {
                    return;
                }

                result.Unprojected++;
                _log.LogWarning(
                    "sync.pull: entity type {EntityType} has no local projection in this build; "
                    + "event {EventId} was recorded as applied and changed nothing.",
                    change.EntityType, change.EventId);
                // SyncProjectionCoverage is the list the owner's sync screen warns from; reaching
                // here for a type it claims is projected means the two disagree.
                if (SyncProjectionCoverage.IsProjected(change.EntityType))
                {
                    _log.LogCritical(
                        "sync.pull: SyncProjectionCoverage claims {EntityType} is projected and this build "
                        + "drops it. The owner's sync screen is under-warning; fix the list.",
                        change.EntityType);
                }
                return;
        }
    }

    // ----------------------------------------------------------------------- masterThenMoney
    //
    // The catalogue master. Nothing here moves a quantity.
    async Task ApplyItemAsync(SqliteConnection connection, PulledChange change, JsonElement payload, long now, PageApplication result, CancellationToken cancellationToken)
    {
        // The payload names the row in one of two spellings: a live event carries `item_id`,
        // a baseline row carries its primary key `id`.
        Guid itemId;
        if ((ReadWireOrBaselineId(payload, "item_id") ?? ReadWireOrBaselineId(payload, "id")) is { } id)
        {
            itemId = id;
        }
        else
        {
            await MalformedAsync(connection, ItemWireType, change, now, result, "pull_payload_incomplete", "it is an Item naming no item id in either spelling -- neither `item_id` on a live event nor `id` on a baseline row.", 0, cancellationToken).ConfigureAwait(false);
            return;
        }
        var key = GuidBigEndian.ToBytes(itemId);
        var serverVersion = ReadLong(payload, "row_version") ?? 0L;

        var local = await ReadLocalItemAsync(connection, key, cancellationToken).ConfigureAwait(false);
        if (local is null)
        {
            await InsertItemAsync(connection, itemId, payload, serverVersion, now, cancellationToken).ConfigureAwait(false);
            await WriteSearchDocAsync(connection, key, now, cancellationToken).ConfigureAwait(false);
            result.MasterApplied++;
            return;
        }

        if (await ExistsAsync(connection,
                """
                SELECT 1 FROM outbox_messages
                 WHERE entity_type = 'Item'
                   AND entity_id = @entityId
                   AND status IN ('Pending','InFlight','Failed','Buffered')
                 LIMIT 1;
                """,
                cancellationToken, ("@entityId", key)).ConfigureAwait(false))
        {
            await WriteConflictAsync(connection, ItemWireType, key, "StaleVersion",
                change, local.Value.UpdatedAtUtc, now,
                "local edit not yet pushed", cancellationToken).ConfigureAwait(false);
            result.ConflictsRaised++;
            return;
        }

        if (!Supersedes(payload, local.Value))
        {
            // A baseline row restates an older server version and is never surfaced as a conflict.
            if (IsBaselineSnapshot(change))
            {
                result.RowAlreadyPresent++;
                return;
            }

            await WriteConflictAsync(connection, ItemWireType, key, "LastWriterWinsRejected", change,
                local.Value.UpdatedAtUtc, now, "rejected_lww", cancellationToken).ConfigureAwait(false);
            result.ConflictsRaised++;
            return;
        }

        await UpdateItemAsync(connection, key, payload, MergedVersionOf(payload, local.Value), now, cancellationToken).ConfigureAwait(false);
        await WriteSearchDocAsync(connection, key, now, cancellationToken).ConfigureAwait(false);
        result.MasterApplied++;
    }

    static async Task WriteSearchDocAsync(SqliteConnection connection, byte[] key, long now, CancellationToken cancellationToken)
    {
        await ItemSearchDocRebuild.WriteDocForItemAsync(connection, key, now, cancellationToken).ConfigureAwait(false);
    }

    // --------------------------------------------------------------------- appendOnly money

    async Task ApplyStockMovementAsync(SqliteConnection connection, PulledChange change, JsonElement payload, long now, PageApplication result, CancellationToken cancellationToken)
    {
        if ((ReadWireOrBaselineId(payload, "movement_id") ?? ReadWireOrBaselineId(payload, "id"))
                is not { } movementId
            || ReadWireOrBaselineId(payload, "item_batch_id") is not { } batchId
            || ReadWireOrBaselineId(payload, "item_id") is not { } itemId
            || ReadWireOrBaselineId(payload, "branch_id") is not { } branchId
            || ReadLong(payload, "qty_delta") is not { } qtyDelta)
        {
            await MalformedAsync(connection, StockMovementWireType, change, now, result, "pull_payload_incomplete",
                "it is a StockMovement without a complete row -- an id, a batch, an item, a branch and a signed quantity are all required.",
                0, cancellationToken).ConfigureAwait(false);
            return;
        }

        // The acting user and the writing device come from the payload, else from the event's origin.
        var actor = ReadWireOrBaselineId(payload, "app_user_id") ?? ActorOf(change);
        var writingDevice = ReadWireOrBaselineId(payload, "device_id") ?? WritingDeviceOf(change);

        // The reference document, the reason and the notes each fall back to their second spelling;
        // a movement without a role is a 'Main' movement.
        var referenceDocType = ReadText(payload, "ref_type") ?? ReadText(payload, "source_doc_type") ?? string.Empty;
        var referenceDocId = ReadWireOrBaselineId(payload, "ref_id") ?? ReadWireOrBaselineId(payload, "source_doc_id");
        var referenceDocLineId = ReadWireOrBaselineId(payload, "ref_line_id") ?? ReadWireOrBaselineId(payload, "source_doc_line_id");
        var reasonCode = ReadText(payload, "reason") ?? ReadText(payload, "reason_code") ?? string.Empty;
        var movementRole = ReadText(payload, "movement_role") ?? MainMovementRole;
        var approvedBy = ReadWireOrBaselineId(payload, "approved_by_user_id");
        // Without a note of its own, the movement keeps the origin kind as its note.
        var movementNotes = ReadText(payload, "note") ?? ReadText(payload, "notes") ?? change.Origin?.Kind ?? string.Empty;

        var movementType = MovementTypeOf(payload, referenceDocType, qtyDelta, change);

        if (actor is not { } appUserId || writingDevice is not { } deviceId)
        {
            await MalformedAsync(connection, StockMovementWireType, change, now, result, "pull_payload_incomplete",
                "it carries no actor or no origin device, so the movement cannot be attributed. A till on a build older than schema 40 sends no actor.",
                0, cancellationToken).ConfigureAwait(false);
            return;
        }

        await MissingParentTableAsync(connection, cancellationToken, ("devices", deviceId)).ConfigureAwait(false);

        const string sql = """
            INSERT INTO stock_movements
                (id, branch_id, device_sequence, movement_type, movement_role, item_id, item_batch_id,
                 qty_delta, unit_cost, unit_price, occurred_at_utc, business_date,
                 source_doc_type, source_doc_id, source_doc_line_id, reverses_movement_id,
                 reason_code, notes, app_user_id, approved_by_user_id, device_id, created_at_utc)
            VALUES
                (@id, @branch, NULL, @type, @role, @item, @batch,
                 @delta, @cost, @price, @occurred, @date,
                 @doc, @docId, @docLine, NULL,
                 @reason, @notes, @user, @approver, @device, @occurred)
            ON CONFLICT(id) DO NOTHING;
            """;

        if (await AffectedAsync(connection, sql, cancellationToken,
                ("@id", GuidBigEndian.ToBytes(movementId)),
                ("@branch", GuidBigEndian.ToBytes(branchId)),
                ("@type", movementType),
                ("@role", movementRole),
                ("@reason", reasonCode),
                ("@approver", ToBytesOrNull(approvedBy) ?? (object)DBNull.Value),
                ("@docId", ToBytesOrNull(referenceDocId) ?? (object)DBNull.Value),
                ("@docLine", ToBytesOrNull(referenceDocLineId) ?? (object)DBNull.Value),
                ("@item", GuidBigEndian.ToBytes(itemId)),
                ("@batch", GuidBigEndian.ToBytes(batchId)),
                ("@delta", qtyDelta),
                ("@cost", ReadLong(payload, "unit_cost") ?? 0L),
                ("@price", ReadLong(payload, "unit_price") ?? 0L),
                ("@occurred", ReadLong(payload, "occurred_at_utc") ?? change.OccurredAtUtc),
                ("@date", ReadText(payload, "business_date") ?? string.Empty),
                ("@doc", referenceDocType.Length == 0
                    ? (qtyDelta < 0 ? "Sale" : "SaleReturn")
                    : referenceDocType),
                ("@notes", movementNotes),
                ("@user", GuidBigEndian.ToBytes(appUserId)),
                ("@device", GuidBigEndian.ToBytes(deviceId))).ConfigureAwait(false) == 1)
        {
            result.MoneyApplied++;
        }
        else
        {
            // The insert is keyed on the row's own id, so a re-delivered movement changes nothing.
            result.RowAlreadyPresent++;
        }

        result.TouchedBatches.Add(batchId);
    }

    /// <summary>The NAME of the movement, from everything that pins it down.</summary>
    /// <remarks>
    /// Precedence is, in order: an explicit `movement_type` on the payload; the reference
    /// document type; and the sign of the quantity alone.
    /// </remarks>
    string MovementTypeOf(JsonElement payload, string referenceDocType, long qtyDelta, PulledChange change)
    {
        var declared = ReadText(payload, "movement_type");
        if (declared is { Length: > 0 })
        {
            return declared;
        }

        var positive = qtyDelta > 0;
        switch (referenceDocType)
        {
            case PurchaseInvoiceReferenceDocType:
                if (positive)
                {
                    return "PurchaseIn";
                }
                break;
            case SupplierReturnReferenceDocType:
                if (!positive)
                {
                    return "ReturnToSupplier";
                }
                break;
            case StockCountReferenceDocType:
                return "StockCountAdjust";
            case AdjustmentReferenceDocType:
                return positive ? "AdjustmentIn" : "AdjustmentOut";
            case "Sale":
                return positive ? "AdjustmentIn" : "SaleOut";
            case "SaleReturn":
                return positive ? "SaleReturnIn" : "DamageOut";
        }

        _log.LogWarning(
            "sync.pull: movement event {EventId} carries neither movement_type nor a reference document type "
            + "({RefType}), so it was named from the sign of its quantity alone. stock_movements is "
            + "append-only, so that name is permanent.",
            change.EventId, referenceDocType);
        return positive ? "SaleReturnIn" : "SaleOut";
    }

    /// <summary>
    /// An incoming row supersedes the stored one when it carries a newer row_version, with
    /// the incumbent winning on a tie. A row with NO row_version claims nothing and always
    /// supersedes.
    /// </summary>
    static bool Supersedes(JsonElement payload, LocalItem local)
        => ReadLong(payload, "row_version") is not { } incoming || incoming > local.RowVersion;

    /// <summary>
    /// The stored row_version after a takeover: the incoming one, or the local one plus one
    /// when the payload carries none.
    /// </summary>
    static long MergedVersionOf(JsonElement payload, LocalItem local)
        => ReadLong(payload, "row_version") ?? local.RowVersion + 1;

    /// <summary>True when the payload CARRIES the field and it holds a number or null.</summary>
    static bool ClaimsValue(JsonElement payload, string name)
        => payload.ValueKind == JsonValueKind.Object
        && payload.TryGetProperty(name, out var value)
        && value.ValueKind is JsonValueKind.Number or JsonValueKind.Null;

    /// <summary>True for a row the cloud re-emitted to re-baseline this device.</summary>
    static bool IsBaselineSnapshot(PulledChange change)
        => string.Equals(change.Origin?.Kind, "baseline", StringComparison.Ordinal);

    /// <summary>The authority user that wrote the event, from its ORIGIN -- not from its payload, which may omit it.</summary>
    static Guid? ActorOf(PulledChange change)
    {
        return change.Origin?.ActorUserId is { Length: > 0 } actor && Guid.TryParseExact(actor, "D", out var actorId)
            ? actorId
            : (Guid?)null;
    }
    /// <summary>The device that wrote the event, from its origin stamp, in the 16-byte key grammar this database uses.</summary>
    static Guid? WritingDeviceOf(PulledChange change)
    {
        // A device id that does not fit the key grammar answers as unstated, so the caller's
        // own refusal runs.
        return change.Origin?.DeviceId is { Length: > 0 } originDevice
            && DeviceIdentity.TryFromWireId(originDevice, out var deviceId)
            ? deviceId
            : (Guid?)null;
    }

    // --------------------------------------------------------------------- sync_progress, refusals

    async Task RecordPullBatchAsync(SqliteConnection connection, PullPage page, PageApplication result, long started, CancellationToken cancellationToken)
    {
        if (page.Changes.Count == 0)
        {
            return;
        }

        var refusals = result.Malformed + result.Refused;
        var finished = _clock.UnixMillisecondsUtc();
        await ExecuteAsync(connection, RecordPullBatchSql, cancellationToken,
            ("@id", GuidBigEndian.ToBytes(Ids.NewId())),
            ("@started", started),
            ("@finished", finished),
            ("@messages", page.Changes.Count),
            ("@accepted", result.Recorded),
            ("@rejected", refusals),
            ("@result", refusals == 0 ? "Success" : "PartialSuccess"),
            ("@duration", Math.Max(0, finished - started))).ConfigureAwait(false);
        _log.LogInformation(
            "sync.pull: page applied. handed={Handed} recorded={Recorded} master={Master} money={Money} "
            + "held={Held} echoes={Echoes} seen={Seen} conflicts={Conflicts} unprojected={Unprojected} "
            + "malformed={Malformed} refused={Refused} ms={Ms}",
            page.Changes.Count, result.Recorded, result.MasterApplied, result.MoneyApplied,
            result.RowAlreadyPresent, result.OwnEchoes, result.AlreadySeen, result.ConflictsRaised,
            result.Unprojected, result.Malformed, result.Refused, Math.Max(0, finished - started));
    }

    Task SaveCursorAsync(SqliteConnection connection, PullPage page, long now, CancellationToken cancellationToken)
        // The POSITION is the last change actually read while the authority has more, and the
        // cloud's safe_seq once it has not. ReadPositionOf is the whole rule.
        => ExecuteAsync(connection, SaveCursorSql, cancellationToken,
            ("@stream", StreamName),
            ("@cursor", page.Cursor ?? string.Empty),
            ("@serverSeq", ReadPositionOf(page)),
            ("@now", now));

    static long ReadPositionOf(PullPage page)
        => page.HasMore
            ? page.Changes.Count > 0 ? Math.Min(page.Changes[^1].ServerSeq, page.SafeSeq) : 0
            : page.SafeSeq;

    /// <summary>Records the event as applied on the connection the page is written on.</summary>
    Task RecordAppliedAsync(SqliteConnection connection, PulledChange change, byte[] eventKey, long now, string source, CancellationToken cancellationToken)
    {
        // The origin device is nullable here: an origin that names no device is stored as NULL.
        object originDevice = DeviceIdentity.TryFromWireId(change.Origin?.DeviceId, out var deviceId)
            ? GuidBigEndian.ToBytes(deviceId)
            : DBNull.Value;
        return ExecuteAsync(connection, RecordAppliedSql, cancellationToken,
            ("@eventId", eventKey),
            ("@serverSeq", change.ServerSeq),
            ("@txnId", change.TxnId ?? string.Empty),
            ("@originKind", change.Origin?.Kind ?? "system"),
            ("@originDevice", originDevice),
            ("@entityType", change.EntityType ?? string.Empty),
            ("@ledgerClass", change.LedgerClass ?? string.Empty),
            ("@now", now),
            ("@source", source));
    }

    /// <summary>Persists the received clock only when the page moved it.</summary>
    async Task PersistClockAsync(CancellationToken cancellationToken)
    {
        if (!_hlc.IsDirty)
        {
            return;
        }

        var now = _clock.UnixMillisecondsUtc();
        var persisted = await _gate.ExecuteAsync(WriteIntent.On("sync_gate"),
            (connection, ct) => _hlc.PersistIfDirtyAsync(connection, now, ct), cancellationToken).ConfigureAwait(false);
        _hlc.ConfirmPersisted(persisted);
    }

    async Task ReportProjectionCorrectionsAsync(PageApplication applied, CancellationToken cancellationToken)
    {
        if (applied.NegativeBatches.Count == 0)
        {
            return;
        }

        _log.LogWarning("sync.projection_corrected: {Count} batch balance(s) went negative after a pull merge.",
            applied.NegativeBatches.Count);
        await Task.CompletedTask.ConfigureAwait(false);
    }
}
