/*
 * Runs stock counts against the local SQLite main database. Opening a session copies the branch's
 * active batches in a scope into count lines, each with its current quantity and purchase price.
 * Recording fills a line's counted quantity and a variance against that copy. Posting turns each
 * non-zero variance into a stock movement, an outbox row and one audit entry. Every write runs
 * inside the write gate with the tables it touches declared, while reading lines uses a separate
 * read connection. Each write method reads the clock once before entering the gate, and that one
 * instant stamps rows, derives ids and fixes the business date.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Audit;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Security;
using AlsaNor.Core.Sync;
using AlsaNor.Core.Time;
using AlsaNor.Data.Audit;
using AlsaNor.Data.Identity;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Sequences;
using AlsaNor.Data.Sync;

namespace AlsaNor.Data.Inventory;

/// <summary>
/// The stocktake: a session opened over a scope (the whole store, a category, an item or one shelf) that
/// freezes each batch's system quantity as a line, counted line by line, then posted — each counted
/// line's variance booked as a <c>StockCountAdjust</c> movement — or cancelled with no ledger effect.
/// </summary>
public sealed class StockCountService
{
    /// <summary>
    /// Status value that RequireOpenAsync compares against. The SQL in this class writes the same
    /// 'Open' literal inline, so changing one means changing the other too.
    /// </summary>
    private const string OpenStatus = "Open";

    /// <summary>
    /// Every change runs inside this gate. The lambdas receive its connection, and the private
    /// helpers below take that connection rather than opening their own.
    /// </summary>
    private readonly IMainDbWriteGate _gate;
    /// <summary>
    /// Used only by ReadLinesAsync, which reads without going through the write gate.
    /// </summary>
    private readonly IMainDbConnectionSource _connections;
    private readonly IClock _clock;

    public StockCountService(IMainDbWriteGate gate, IMainDbConnectionSource connections, IClock clock)
    {
        // All three dependencies are required, so a null fails at construction rather than at
        // first use.
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(clock);
        _gate = gate;
        _connections = connections;
        _clock = clock;
    }

    /// <summary>
    /// Opens a session over this branch's active batches in the scope and returns its id. A blind count
    /// is marked in the session's notes.
    /// </summary>
    /// <exception cref="InvalidStockCountScopeException">The scope is not one of <see cref="StockCountScopes"/>.</exception>
    /// <exception cref="OverlappingStockCountException">Another open session already counts some of the batches.</exception>
    public Task<Guid> OpenAsync(string scopeType, Guid? scopeRefId, string? scopeLocationCode, bool blind, Guid appUserId,
        CancellationToken cancellationToken = default)
    {
        // A null scope fails the same way as an unknown one, before any database work. The
        // null-forgiving operator only passes the null through to the exception.
        if (scopeType is null || !StockCountScopes.All.Contains(scopeType))
        {
            throw new InvalidStockCountScopeException(scopeType!);
        }

        // A null or blank shelf code becomes empty text after trimming. So a Location scope of "
        // " is rejected below, and every other scope stores an empty location.
        string location = (scopeLocationCode ?? string.Empty).Trim();
        // Category and Item scopes need the id they filter on. Any other valid scope ignores
        // scopeRefId.
        if ((scopeType is StockCountScopes.Category or StockCountScopes.Item) && scopeRefId is null)
        {
            throw new ArgumentException($"A {scopeType} count names the {scopeType.ToLowerInvariant()} it counts.", nameof(scopeRefId));
        }

        if (scopeType == StockCountScopes.Location && location.Length == 0)
        {
            throw new ArgumentException("A location count names the shelf it counts.", nameof(scopeLocationCode));
        }

        // The id and the instant are fixed before entering the gate. The id returned is therefore
        // the one inserted, and the same nowUtcMs stamps the session, its lines, its count number
        // and its business date.
        Guid sessionId = Ids.NewId();
        long nowUtcMs = _clock.UnixMillisecondsUtc();
        return _gate.ExecuteAsync(
            WriteIntent.On("stock_count_sessions", "stock_count_lines", "number_sequences"),
            async (connection, ct) =>
            {
                // Opening needs the ManageInventory permission for the acting user. It is checked
                // inside the gate, on the connection the writes use.
                await ActorAuthority.RequireAsync(connection, appUserId, PosPermission.ManageInventory, ct).ConfigureAwait(false);
                // The device identity supplies three things: the branch whose batches are counted,
                // the device recorded on the session, and the code used to format the count
                // number.
                var (deviceId, branchId, deviceCode, _, _) =
                    await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);
                // The business date comes from the same instant through the tenant's calendar, so
                // it agrees with the timestamps written below.
                string businessDate = await BusinessDateAsync(connection, nowUtcMs, ct).ConfigureAwait(false);

                // Each scope appends at most one condition. A scope not named here counts every
                // active batch of the branch.
                string scopeFilter = scopeType switch
                {
                    StockCountScopes.Location => " AND b.location_code = @location",
                    StockCountScopes.Item => " AND b.item_id = @ref",
                    StockCountScopes.Category => " AND i.category_id = @ref",
                    _ => string.Empty,
                };
                // Snapshot of the batches as they stand now. Qty becomes the line's frozen system
                // quantity, and Cost, the batch purchase price, becomes its frozen unit cost.
                var batches = new List<(byte[] BatchId, byte[] ItemId, long Qty, long Cost)>();
                await using (SqliteCommand select = WriteGate.CreateCommand(connection))
                {
                    // Deleted batches, deleted items and batches not in Active status are left
                    // out. The order by shelf, item name and expiry is the order in which lines
                    // are inserted.
                    select.CommandText = $"""
                        SELECT b.id, b.item_id, b.qty_on_hand_base, b.purchase_price
                          FROM item_batches b
                          JOIN items i ON i.id = b.item_id AND i.is_deleted = 0
                         WHERE b.branch_id = @branch AND b.is_deleted = 0 AND b.status = 'Active'{scopeFilter}
                         ORDER BY b.location_code, i.name_ar, b.expiry_date;
                        """;
                    // Both @location and @ref are bound whatever the scope, but only the filter
                    // picked above refers to them. @ref gets an empty Guid when no reference is
                    // given.
                    select.Parameters.Add(Blob("@branch", branchId));
                    select.Parameters.AddWithValue("@location", location);
                    select.Parameters.Add(Blob("@ref", scopeRefId ?? Guid.Empty));
                    await using SqliteDataReader reader = await select.ExecuteReaderAsync(ct).ConfigureAwait(false);
                    while (await reader.ReadAsync(ct).ConfigureAwait(false))
                    {
                        // Ids stay as raw byte arrays here because they are written straight back
                        // as blobs.
                        batches.Add(((byte[])reader[0], (byte[])reader[1], reader.GetInt64(2), reader.GetInt64(3)));
                    }
                }

                // The overlap check runs before this session or any of its lines exists, so it
                // only sees other open sessions. If the scope matched no batches, the list is
                // empty and the check passes. That leaves a session with no lines, which PostAsync
                // will later refuse with NothingCountedException.
                await RequireNoOverlapAsync(connection, branchId, batches.Select(b => b.BatchId).ToList(), ct).ConfigureAwait(false);

                // The count number is drawn only after the overlap check passes, and it is
                // formatted with this device's code.
                string countNumber = await NumberSequenceAllocator.NextFormattedAsync(
                    connection, NumberSequences.StockCount, deviceCode, string.Empty, nowUtcMs, ct).ConfigureAwait(false);
                await using (SqliteCommand insert = WriteGate.CreateCommand(connection))
                {
                    insert.CommandText = """
                        INSERT INTO stock_count_sessions
                            (id, branch_id, count_number, business_date, status, device_id, started_at_utc,
                             started_by_user_id, notes, scope_type, scope_location_code, scope_category_id,
                             scope_item_id, created_at_utc, updated_at_utc)
                        VALUES
                            (@id, @branch, @number, @date, 'Open', @device, @now,
                             @user, @notes, @scope, @location, @category,
                             @item, @now, @now);
                        """;
                    insert.Parameters.Add(Blob("@id", sessionId));
                    insert.Parameters.Add(Blob("@branch", branchId));
                    insert.Parameters.AddWithValue("@number", countNumber);
                    insert.Parameters.AddWithValue("@date", businessDate);
                    insert.Parameters.Add(Blob("@device", deviceId));
                    insert.Parameters.AddWithValue("@now", nowUtcMs);
                    insert.Parameters.Add(Blob("@user", appUserId));
                    // A blind count is recorded only as the text "blind" in notes. Nothing in this
                    // class reads the notes or behaves differently for it.
                    insert.Parameters.AddWithValue("@notes", blind ? "blind" : string.Empty);
                    insert.Parameters.AddWithValue("@scope", scopeType);
                    // Only the column that matches the scope is filled: the shelf for a Location
                    // count, or the category or item id for those scopes. The others get empty
                    // text or NULL, even when a caller passed a reference the scope does not use.
                    insert.Parameters.AddWithValue("@location", scopeType == StockCountScopes.Location ? location : string.Empty);
                    insert.Parameters.Add(NullableBlob("@category", scopeType == StockCountScopes.Category ? scopeRefId : null));
                    insert.Parameters.Add(NullableBlob("@item", scopeType == StockCountScopes.Item ? scopeRefId : null));
                    await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                await using (SqliteCommand line = WriteGate.CreateCommand(connection))
                {
                    line.CommandText = """
                        INSERT INTO stock_count_lines
                            (id, stock_count_session_id, item_batch_id, item_id, system_qty_base, unit_cost,
                             created_at_utc, updated_at_utc)
                        VALUES (@id, @session, @batch, @item, @qty, @cost, @now, @now);
                        """;
                    // One command is built with typed parameters and re-executed for each batch,
                    // changing only the values. @session and @now are the same for every line.
                    var id = line.Parameters.Add(new SqliteParameter("@id", SqliteType.Blob));
                    line.Parameters.Add(Blob("@session", sessionId));
                    var batch = line.Parameters.Add(new SqliteParameter("@batch", SqliteType.Blob));
                    var item = line.Parameters.Add(new SqliteParameter("@item", SqliteType.Blob));
                    var qty = line.Parameters.Add(new SqliteParameter("@qty", 0L));
                    var cost = line.Parameters.Add(new SqliteParameter("@cost", 0L));
                    line.Parameters.AddWithValue("@now", nowUtcMs);
                    foreach (var row in batches)
                    {
                        // Each line gets its own fresh id. The counted, variance and variance
                        // value columns are left out of this insert, and PostAsync treats a line
                        // as counted only once counted_qty_base is not NULL.
                        id.Value = GuidBigEndian.ToBytes(Ids.NewId());
                        batch.Value = row.BatchId;
                        item.Value = row.ItemId;
                        qty.Value = row.Qty;
                        cost.Value = row.Cost;
                        await line.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                    }
                }

                // The id generated before the gate, now backed by a session row.
                return sessionId;
            },
            cancellationToken);
    }

    /// <summary>The session's lines with their item, batch and shelf, by shelf then item.</summary>
    public async Task<IReadOnlyList<StockCountLine>> ReadLinesAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        // Reads take a plain read connection rather than the write gate.
        await using SqliteConnection connection = _connections.OpenRead();
        await using SqliteCommand command = connection.CreateCommand();
        // The joins carry no is_deleted filter, so lines keep showing even if their item or batch
        // is later deleted. batch_no breaks ties left by shelf, name and expiry.
        command.CommandText = """
            SELECT l.id, l.item_batch_id, l.item_id, i.name_ar, b.batch_no, b.expiry_date, b.location_code,
                   l.system_qty_base, l.counted_qty_base, l.variance_qty_base, l.unit_cost, l.variance_value_amount,
                   b.units_per_pack_snapshot, i.base_unit_code
              FROM stock_count_lines l
              JOIN items i ON i.id = l.item_id
              JOIN item_batches b ON b.id = l.item_batch_id
             WHERE l.stock_count_session_id = @session
             ORDER BY b.location_code, i.name_ar, b.expiry_date, b.batch_no;
            """;
        command.Parameters.Add(Blob("@session", sessionId));
        var lines = new List<StockCountLine>();
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Counted quantity and variance come back null for lines not yet counted. An unknown
            // session id simply yields an empty list.
            lines.Add(new StockCountLine(
                GuidBigEndian.FromBytes((byte[])reader[0]),
                GuidBigEndian.FromBytes((byte[])reader[1]),
                GuidBigEndian.FromBytes((byte[])reader[2]),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                reader.GetString(6),
                reader.GetInt64(7),
                reader.IsDBNull(8) ? null : reader.GetInt64(8),
                reader.IsDBNull(9) ? null : reader.GetInt64(9),
                reader.GetInt64(10),
                reader.GetInt64(11),
                reader.GetInt32(12),
                reader.GetString(13)));
        }

        return lines;
    }

    /// <summary>Records (or re-keys) the count of one batch of the session; its variance follows.</summary>
    /// <exception cref="StockCountNotOpenException">The session is not open.</exception>
    public Task RecordCountAsync(Guid sessionId, Guid itemBatchId, long countedQtyBase, Guid appUserId,
        CancellationToken cancellationToken = default)
    {
        // Zero is an allowed count, meaning the batch was found empty. Its variance is then minus
        // the whole system quantity.
        ArgumentOutOfRangeException.ThrowIfNegative(countedQtyBase);
        long nowUtcMs = _clock.UnixMillisecondsUtc();
        return _gate.ExecuteAsync(
            WriteIntent.On("stock_count_lines"),
            async (connection, ct) =>
            {
                // A session that is missing, posted or cancelled fails here with
                // StockCountNotOpenException before anything is written.
                await RequireOpenAsync(connection, sessionId, ct).ConfigureAwait(false);
                // RecordAsync reports false when the batch has no line in this session, such as a
                // batch outside the scope or one received after the session opened. That false
                // becomes an ArgumentException.
                if (!await RecordAsync(connection, sessionId, itemBatchId, countedQtyBase, appUserId, nowUtcMs, ct)
                        .ConfigureAwait(false))
                {
                    throw new ArgumentException(
                        $"Batch {itemBatchId} is not in stock count session {sessionId}.", nameof(itemBatchId));
                }

                return true;
            },
            cancellationToken);
    }

    /// <summary>
    /// Records a count by the item's batch number: the first of the session's lines of that item and batch
    /// number (nearest expiry) takes the count. Returns how many of the session's lines carry that lot.
    /// </summary>
    /// <exception cref="ArgumentException">No line of the session is that item's lot.</exception>
    public Task<int> RecordLotCountAsync(Guid sessionId, Guid itemId, string? batchNo, long countedQtyBase, Guid appUserId,
        CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(countedQtyBase);
        // A null lot becomes the same trimmed empty text that a blank lot does, and it is matched
        // as it stands against batch_no.
        string lot = (batchNo ?? string.Empty).Trim();
        long nowUtcMs = _clock.UnixMillisecondsUtc();
        return _gate.ExecuteAsync(
            WriteIntent.On("stock_count_lines"),
            async (connection, ct) =>
            {
                await RequireOpenAsync(connection, sessionId, ct).ConfigureAwait(false);
                var matches = new List<Guid>();
                await using (SqliteCommand find = WriteGate.CreateCommand(connection))
                {
                    // Several batches of one item can share a batch number. Ordering by expiry,
                    // then by receipt time, puts the nearest expiry first, and that line receives
                    // the count.
                    find.CommandText = """
                        SELECT l.item_batch_id
                          FROM stock_count_lines l
                          JOIN item_batches b ON b.id = l.item_batch_id
                         WHERE l.stock_count_session_id = @session AND l.item_id = @item AND b.batch_no = @lot
                         ORDER BY b.expiry_date, b.received_at_utc;
                        """;
                    find.Parameters.Add(Blob("@session", sessionId));
                    find.Parameters.Add(Blob("@item", itemId));
                    find.Parameters.AddWithValue("@lot", lot);
                    await using SqliteDataReader reader = await find.ExecuteReaderAsync(ct).ConfigureAwait(false);
                    while (await reader.ReadAsync(ct).ConfigureAwait(false))
                    {
                        matches.Add(GuidBigEndian.FromBytes((byte[])reader[0]));
                    }
                }

                // No matching line, whether because the lot is wrong or the item is outside the
                // session, is an error rather than a silent zero.
                if (matches.Count == 0)
                {
                    throw new ArgumentException(
                        $"No line of stock count session {sessionId} is batch '{lot}' of item {itemId}.", nameof(batchNo));
                }

                // Only the first match is written, and the others stay as they were. RecordAsync's
                // result is not checked because the batch id was just read from this session's own
                // lines.
                await RecordAsync(connection, sessionId, matches[0], countedQtyBase, appUserId, nowUtcMs, ct).ConfigureAwait(false);
                // Returning the match count lets the caller see, for example, that 3 lines share
                // the lot and 2 of them still need their own count by batch.
                return matches.Count;
            },
            cancellationToken);
    }

    /// <summary>
    /// Posts the session: every counted line with a variance becomes a <c>StockCountAdjust</c> movement at
    /// the line's frozen cost, with its money outbox row; uncounted lines are left alone. A shortage at or
    /// above <paramref name="shortageApprovalThreshold"/> (base units) needs an approver.
    /// </summary>
    /// <exception cref="NothingCountedException">No line was counted.</exception>
    /// <exception cref="StockCountApprovalRequiredException">A shortage reaches the threshold and no approver is named.</exception>
    public Task<StockCountPostResult> PostAsync(Guid sessionId, Guid appUserId, long? shortageApprovalThreshold,
        Guid? approvedByUserId, CancellationToken cancellationToken = default)
    {
        // The transaction id and the instant are taken once. ReadWriteContextAsync ties the write
        // context to txnId, and nowUtcMs stamps the movements, the session row and the audit
        // entry.
        Guid txnId = TxnId.New();
        long nowUtcMs = _clock.UnixMillisecondsUtc();
        return _gate.ExecuteAsync(
            WriteIntent.On(
                "stock_count_sessions", "stock_count_lines", "stock_movements", "item_batches", "number_sequences",
                "outbox_messages", "sync_gate", "audit_log", "audit_chain"),
            async (connection, ct) =>
            {
                // Posting checks PostStockCount, a separate permission from the ManageInventory
                // needed to open a session.
                await ActorAuthority.RequireAsync(connection, appUserId, PosPermission.PostStockCount, ct).ConfigureAwait(false);
                // The count number returned by the open check is reused as each movement's notes
                // and in the audit note.
                string countNumber = await RequireOpenAsync(connection, sessionId, ct).ConfigureAwait(false);
                var (context, businessDate, deviceId) =
                    await ItemStore.ReadWriteContextAsync(connection, txnId, nowUtcMs, ct).ConfigureAwait(false);
                // The context is rebuilt with the posting user as actor before it reaches the
                // outbox writer.
                context = context.WithActor(appUserId);

                var counted = new List<(Guid LineId, Guid BatchId, Guid ItemId, long Variance, long Cost, long Value)>();
                await using (SqliteCommand read = WriteGate.CreateCommand(connection))
                {
                    // Only lines with a count are read. Uncounted lines produce no movement, so a
                    // batch nobody counted keeps its system quantity.
                    read.CommandText = """
                        SELECT id, item_batch_id, item_id, variance_qty_base, unit_cost, variance_value_amount
                          FROM stock_count_lines
                         WHERE stock_count_session_id = @session AND counted_qty_base IS NOT NULL;
                        """;
                    read.Parameters.Add(Blob("@session", sessionId));
                    await using SqliteDataReader reader = await read.ExecuteReaderAsync(ct).ConfigureAwait(false);
                    while (await reader.ReadAsync(ct).ConfigureAwait(false))
                    {
                        counted.Add((GuidBigEndian.FromBytes((byte[])reader[0]), GuidBigEndian.FromBytes((byte[])reader[1]),
                            GuidBigEndian.FromBytes((byte[])reader[2]), reader.GetInt64(3), reader.GetInt64(4), reader.GetInt64(5)));
                    }
                }

                // A session with no counted line cannot be posted, including one that opened over
                // no batches.
                if (counted.Count == 0)
                {
                    throw new NothingCountedException(sessionId);
                }

                // A line's shortage is its negative variance made positive, and an overage counts
                // as 0. Variances of -5, +3 and -2 give a largest shortage of 5.
                long largestShortage = counted.Max(line => Math.Max(0, -line.Variance));
                // With no threshold, no approval is asked. With one, an approver is needed when
                // the largest shortage is positive and at least the threshold: a threshold of 5
                // and a shortage of 5 requires one. A count with only overages never does, even at
                // a threshold of 0. Only the presence of an approver id is checked here.
                if (shortageApprovalThreshold is long threshold && largestShortage > 0 && largestShortage >= threshold
                    && approvedByUserId is null)
                {
                    throw new StockCountApprovalRequiredException(sessionId, largestShortage, threshold);
                }

                // adjusted counts the movements written. totalValue sums the signed variance
                // values, so shortages and overages offset: -750 and +400 give -350.
                int adjusted = 0;
                long totalValue = 0;
                // Counted lines with no variance count toward the counted total in the audit note,
                // but they write no movement.
                foreach (var line in counted.Where(line => line.Variance != 0))
                {
                    // The movement id is derived from the line id, the posting instant and a fixed
                    // tag. The outbox row below reuses the same id.
                    Guid movementId = SaleContextReader.DerivedId(line.LineId, nowUtcMs, "stock-count");
                    // Each movement takes the next value of the device's stock-movement sequence,
                    // so one posting consumes one value per adjusted line.
                    long seq = await NumberSequenceAllocator.NextValueAsync(
                        connection, NumberSequences.DeviceSeqStockMovements, string.Empty, nowUtcMs, ct).ConfigureAwait(false);
                    // The variance is passed as the signed quantity delta, with the unit cost
                    // frozen when the session opened and the session and line as source document.
                    // Every count adjustment carries the Miscount reason and the count number as
                    // notes.
                    await StockMovementWriter.ApplyAsync(connection, new MovementRequest(
                        movementId, context.BranchId, "StockCountAdjust", line.ItemId, line.BatchId, line.Variance, line.Cost, 0,
                        SourceDocType: "StockCount", SourceDocId: sessionId, SourceDocLineId: line.LineId,
                        ReasonCode: StockCorrectionReasons.Miscount, Notes: countNumber,
                        AppUserId: appUserId, ApprovedByUserId: approvedByUserId,
                        DeviceId: deviceId, DeviceSequence: seq, OccurredAtUtc: nowUtcMs, BusinessDate: businessDate), ct)
                        .ConfigureAwait(false);
                    // The outbox payload repeats the movement's key facts on the money channel,
                    // including the approver.
                    await OutboxWriter.AppendAsync(connection, context, new OutboxRow(
                        movementId, "StockMovement", movementId, OutboxOperation.Insert, "money", "StockMovement", movementId,
                        new CanonicalJsonBuilder()
                            .AddId("movement_id", movementId)
                            .AddId("branch_id", context.BranchId)
                            .AddId("item_batch_id", line.BatchId)
                            .AddId("item_id", line.ItemId)
                            .Add("qty_delta", line.Variance)
                            .Add("unit_cost", line.Cost)
                            .Add("movement_type", "StockCountAdjust")
                            .Add("ref_type", "StockCount")
                            .AddId("ref_id", sessionId)
                            .AddId("ref_line_id", line.LineId)
                            .Add("business_date", businessDate)
                            .AddId("approved_by_user_id", approvedByUserId)
                            .Build(),
                        [line.BatchId], 100), ct).ConfigureAwait(false);
                    adjusted++;
                    // The line's stored variance value is added, not recomputed, so the total
                    // matches what RecordAsync wrote.
                    totalValue += line.Value;
                }

                await using (SqliteCommand post = WriteGate.CreateCommand(connection))
                {
                    // The status change is guarded on Open, the same state RequireOpenAsync
                    // checked at the start of this write.
                    post.CommandText = """
                        UPDATE stock_count_sessions
                           SET status = 'Posted', posted_at_utc = @now, posted_by_user_id = @user,
                               updated_at_utc = @now, row_version = row_version + 1
                         WHERE id = @id AND status = 'Open';
                        """;
                    post.Parameters.AddWithValue("@now", nowUtcMs);
                    post.Parameters.Add(Blob("@user", appUserId));
                    post.Parameters.Add(Blob("@id", sessionId));
                    await post.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                // One audit entry covers the whole posting. Its id is derived from the session and
                // the instant, and its amount impact is the net variance value.
                await AuditLogWriter.AppendAsync(connection, new AuditEntry(
                    Id: SaleContextReader.DerivedId(sessionId, nowUtcMs, "audit"),
                    OccurredAtUnixMs: nowUtcMs,
                    BusinessDate: businessDate,
                    AppUserId: appUserId,
                    DeviceId: deviceId,
                    Action: AuditAction.StockAdjusted,
                    Severity: "Warning",
                    EntityType: "stock_count_session",
                    EntityId: sessionId,
                    BeforeJson: string.Empty,
                    AfterJson: string.Empty,
                    AmountImpactMinor: totalValue,
                    Note: string.Create(CultureInfo.InvariantCulture,
                        $"Stock count {countNumber} posted: {counted.Count} line(s) counted, {adjusted} adjusted.")),
                    ct).ConfigureAwait(false);

                // Returns how many movements were written and their net value, not the number of
                // counted lines.
                return new StockCountPostResult(sessionId, countNumber, adjusted, totalValue);
            },
            cancellationToken);
    }

    /// <summary>Cancels an open session with no ledger effect, keeping who cancelled it and why.</summary>
    /// <exception cref="StockCountNotYoursException">Another user opened it and no approver is named.</exception>
    public Task<StockCountCancelResult> CancelAsync(Guid sessionId, Guid appUserId, string reasonAr, Guid? approvedByUserId,
        CancellationToken cancellationToken = default)
    {
        // A null reason is refused before the gate. The reason is trimmed before it is stored, so
        // a blank reason is saved as empty text.
        ArgumentNullException.ThrowIfNull(reasonAr);
        long nowUtcMs = _clock.UnixMillisecondsUtc();
        return _gate.ExecuteAsync(
            WriteIntent.On("stock_count_sessions"),
            async (connection, ct) =>
            {
                // The open check also ensures the session row exists, so the read below finds its
                // row.
                string countNumber = await RequireOpenAsync(connection, sessionId, ct).ConfigureAwait(false);
                int total, countedLines;
                Guid? startedBy;
                await using (SqliteCommand read = WriteGate.CreateCommand(connection))
                {
                    // One query gets the opener plus the total and counted line counts for the
                    // result. The lines themselves, with any counts, are kept.
                    read.CommandText = """
                        SELECT s.started_by_user_id,
                               (SELECT COUNT(*) FROM stock_count_lines l WHERE l.stock_count_session_id = s.id),
                               (SELECT COUNT(*) FROM stock_count_lines l
                                 WHERE l.stock_count_session_id = s.id AND l.counted_qty_base IS NOT NULL)
                          FROM stock_count_sessions s WHERE s.id = @id;
                        """;
                    read.Parameters.Add(Blob("@id", sessionId));
                    await using SqliteDataReader reader = await read.ExecuteReaderAsync(ct).ConfigureAwait(false);
                    await reader.ReadAsync(ct).ConfigureAwait(false);
                    startedBy = reader.IsDBNull(0) ? null : GuidBigEndian.FromBytes((byte[])reader[0]);
                    total = reader.GetInt32(1);
                    countedLines = reader.GetInt32(2);
                }

                // The opener can cancel without approval, but anyone else needs an approver id. A
                // session with no recorded opener can be cancelled by any user.
                if (startedBy is Guid opener && opener != appUserId && approvedByUserId is null)
                {
                    throw new StockCountNotYoursException(sessionId, countNumber);
                }

                await using (SqliteCommand cancel = WriteGate.CreateCommand(connection))
                {
                    // Cancelling changes only the session row, which is why the write intent names
                    // only stock_count_sessions. No movement or outbox row is written.
                    cancel.CommandText = """
                        UPDATE stock_count_sessions
                           SET status = 'Cancelled', cancelled_at_utc = @now, cancelled_by_user_id = @user,
                               cancel_reason = @reason, updated_at_utc = @now, row_version = row_version + 1
                         WHERE id = @id AND status = 'Open';
                        """;
                    cancel.Parameters.AddWithValue("@now", nowUtcMs);
                    cancel.Parameters.Add(Blob("@user", appUserId));
                    cancel.Parameters.AddWithValue("@reason", reasonAr.Trim());
                    cancel.Parameters.Add(Blob("@id", sessionId));
                    await cancel.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                return new StockCountCancelResult(sessionId, countNumber, countedLines, total);
            },
            cancellationToken);
    }

    /// <summary>The session's count number; throws unless it is open.</summary>
    private static async Task<string> RequireOpenAsync(SqliteConnection connection, Guid sessionId, CancellationToken ct)
    {
        // A missing session and a session in any other status both raise
        // StockCountNotOpenException. The missing case carries a null status.
        await using SqliteCommand command = WriteGate.CreateCommand(connection);
        command.CommandText = "SELECT status, count_number FROM stock_count_sessions WHERE id = @id;";
        command.Parameters.Add(Blob("@id", sessionId));
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            throw new StockCountNotOpenException(sessionId, null);
        }

        string status = reader.GetString(0);
        return status == OpenStatus ? reader.GetString(1) : throw new StockCountNotOpenException(sessionId, status);
    }

    /// <summary>Sets a line's count, variance and variance value; false when the batch has no line in the session.</summary>
    private static async Task<bool> RecordAsync(SqliteConnection connection, Guid sessionId, Guid itemBatchId, long counted,
        Guid appUserId, long nowUtcMs, CancellationToken ct)
    {
        await using SqliteCommand command = WriteGate.CreateCommand(connection);
        // The variance and its value are computed in SQL from the line's frozen system quantity
        // and unit cost, so later stock movements do not shift them. Recording again simply
        // overwrites. For example, system 12, counted 9 and cost 250 give a variance of -3 and a
        // value of -750.
        command.CommandText = """
            UPDATE stock_count_lines
               SET counted_qty_base = @counted,
                   variance_qty_base = @counted - system_qty_base,
                   variance_value_amount = (@counted - system_qty_base) * unit_cost,
                   counted_by_user_id = @user, counted_at_utc = @now, updated_at_utc = @now
             WHERE stock_count_session_id = @session AND item_batch_id = @batch;
            """;
        command.Parameters.AddWithValue("@counted", counted);
        command.Parameters.Add(Blob("@user", appUserId));
        command.Parameters.AddWithValue("@now", nowUtcMs);
        command.Parameters.Add(Blob("@session", sessionId));
        command.Parameters.Add(Blob("@batch", itemBatchId));
        // Exactly one row must change. Opening writes one line per batch, so zero rows means the
        // batch is not in this session.
        return await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false) == 1;
    }

    /// <summary>Refuses a session whose batches another open session of the branch already counts.</summary>
    private static async Task RequireNoOverlapAsync(
        SqliteConnection connection, Guid branchId, IReadOnlyList<byte[]> batchIds, CancellationToken ct)
    {
        // Byte arrays compare by reference, so batch ids become hex strings in order to compare by
        // content.
        var mine = new HashSet<string>(batchIds.Select(Convert.ToHexString), StringComparer.Ordinal);
        // Maps each overlapping session's count number to how many of the new session's batches it
        // already holds.
        var overlaps = new Dictionary<string, int>(StringComparer.Ordinal);
        await using SqliteCommand command = WriteGate.CreateCommand(connection);
        // Every open session of the branch is scanned, whatever its scope. A whole-branch count
        // and a shelf count overlap if they share a batch.
        command.CommandText = """
            SELECT s.count_number, l.item_batch_id
              FROM stock_count_sessions s
              JOIN stock_count_lines l ON l.stock_count_session_id = s.id
             WHERE s.branch_id = @branch AND s.status = 'Open';
            """;
        command.Parameters.Add(Blob("@branch", branchId));
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            if (mine.Contains(Convert.ToHexString((byte[])reader[1])))
            {
                string number = reader.GetString(0);
                // With batches A, B and C, and an open session holding B and C, this ends with
                // that session's number mapped to 2.
                overlaps[number] = overlaps.GetValueOrDefault(number) + 1;
            }
        }

        if (overlaps.Count > 0)
        {
            // Only one overlapping session is reported, the dictionary's first entry, together
            // with how many batches it shares.
            var (other, count) = overlaps.First();
            throw new OverlappingStockCountException(other, count);
        }
    }

    /// <summary>
    /// Turns the instant into a business date using the tenant's time zone and day cutoff.
    /// </summary>
    private static async Task<string> BusinessDateAsync(SqliteConnection connection, long nowUtcMs, CancellationToken ct)
    {
        TenantSettings tenant = await SaleContextReader.ReadTenantAsync(connection, ct).ConfigureAwait(false);
        // A frozen clock makes the date come from nowUtcMs rather than from a fresh reading taken
        // slightly later.
        return new BusinessCalendar(new FixedInstantClock(nowUtcMs), tenant.TimeZoneId, tenant.DayCutoffMinutes).BusinessDate();
    }

    /// <summary>
    /// Ids are stored as big-endian Guid bytes. Every query here binds them the same way, so the
    /// blobs match what is stored.
    /// </summary>
    private static SqliteParameter Blob(string name, Guid id) =>
        new(name, SqliteType.Blob) { Value = GuidBigEndian.ToBytes(id) };

    /// <summary>
    /// A null id binds SQL NULL, leaving the column empty for scopes that do not use it.
    /// </summary>
    private static SqliteParameter NullableBlob(string name, Guid? id) =>
        id is Guid value ? Blob(name, value) : new SqliteParameter(name, SqliteType.Blob) { Value = DBNull.Value };

    /// <summary>A clock frozen at one instant, so the business calendar reads the time the write used.</summary>
    private sealed class FixedInstantClock(long unixMs) : IClock
    {
        /// <summary>
        /// Returns the same instant on every call.
        /// </summary>
        public long UnixMillisecondsUtc() => unixMs;
    }
}
