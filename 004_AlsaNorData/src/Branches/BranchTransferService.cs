using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Sync;
using AlsaNor.Core.Time;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Purchasing;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Sequences;
using AlsaNor.Data.Sync;

namespace AlsaNor.Data.Branches;

/// <summary>
/// The moment a medicine stops being one branch's and starts being another's.
///
/// <para>
/// <b>A transfer is two entries, never a decrease and a prayer.</b> Sending
/// writes a <c>TransferOut</c> per line against the source batch; receiving
/// writes a <c>TransferIn</c> against the destination batch the same size.
/// Between them, <c>branch_transfers.status = 'Sent'</c> is the stock of the
/// trip (v2.0_DATA_MODEL §15.7): stock that has gone, is not at the destination
/// yet, and a branch report can tell the two apart from one column — invisible
/// to the one report that mattered, because what has left is not one branch's
/// any more either.
/// </para>
///
/// <para>
/// <b>Stock that has left may not pretend it stayed.</b> Every movement writer
/// reads its balance against <c>WHERE branch_id = …</c>, so writing the
/// <c>TransferOut</c> at an invented branch would have quietly under-counted
/// the source branch and over-counted the destination: the destination could
/// sell an item it had never got. The <c>TransferOut</c> is written where the
/// batch is — the sending branch — and the <c>TransferIn</c> at the
/// destination reuses the branch's own batch and location-code mapping for
/// that item (v2.0_DEVELOPMENT §17: a no-location item still gets one per
/// branch). Source batch and source cost stay on the lines, so
/// a cancel or a different accounting policy has evidence to work from.
/// </para>
///
/// <para>
/// <b>The source keeps the cost it paid.</b> Even though both branches share
/// one warehouse (§17: "متوسط تكلفة موحد يظل مسموحًا"), the line carries the
/// source's purchase cost so the transfer is verifiable after HQ's
/// cost-of-transfer policy lands — and so the <c>TransferOut</c>/<c>TransferIn</c>
/// pair has the "من تكلفة التحويلة" v1.1_DATA_MODEL F22 says they must.
/// </para>
///
/// <para>
/// <b>Every guard runs under a write, not under a plan.</b> The branch and its
/// approval state, the transfer's status and the destination batch's existence
/// are read and acted on inside the one
/// gated section, so a concurrent approval, return or hide cannot slip in
/// between the check and the write, and a transfer can only be settled once.
/// </para>
/// </summary>
public sealed class BranchTransferService
{
    private readonly IMainDbWriteGate _gate;
    private readonly IMainDbConnectionSource _connections;
    private readonly IClock _clock;

    public BranchTransferService(
        IMainDbWriteGate gate, IMainDbConnectionSource connections, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(clock);
        _gate = gate;
        _connections = connections;
        _clock = clock;
    }

    // ------------------------------------------------------------------
    // Listing
    // ------------------------------------------------------------------

    /// <summary>
    /// The transfers that involve the acting device's branch — either side —
    /// newest first: the list the HUB's transfer screen shows, and the one that
    /// keeps a Sent transfer findable until somebody receives it (v2.0_DATA_MODEL
    /// §15.7 — “جدول Sent Transfers”).
    /// </summary>
    public async Task<IReadOnlyList<BranchTransferListing>> ListAsync(
        CancellationToken cancellationToken = default)
    {
        var rows = new List<BranchTransferListing>();
        await using var connection = _connections.OpenRead();
        // The branch filter is this device's branch, so only transfers where it is the sender or
        // the receiver are listed.
        var thisBranch = await SaleContextReader.ReadThisBranchAsync(connection, cancellationToken)
            .ConfigureAwait(false);

        await using var command = WriteGate.CreateCommand(connection);
        // A cost total is computed, per v2.0_DATA_MODEL §18.2 precedent: a
        // denormalised money column would have been one more thing to keep in
        // step with the lines it is the sum of, with nothing in between.
        command.CommandText = ListSql;
        command.Parameters.Add(Blob("@branch", thisBranch));

        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            rows.Add(new BranchTransferListing(
                Id: GuidBigEndian.FromBytes((byte[])reader[0]),
                TransferNumber: reader.GetString(1),
                FromBranchId: GuidBigEndian.FromBytes((byte[])reader[2]),
                FromBranchNameAr: reader.GetString(3),
                ToBranchId: GuidBigEndian.FromBytes((byte[])reader[4]),
                ToBranchNameAr: reader.GetString(5),
                Status: reader.GetString(6),
                SentAtUtcMs: reader.GetInt64(7),
                BusinessDate: reader.GetString(8),
                LineCount: reader.GetInt32(9),
                TotalCostMilli: reader.GetInt64(10)));
        }
        return rows;
    }

    // ------------------------------------------------------------------
    // Sending
    // ------------------------------------------------------------------

    /// <summary>
    /// Sends stock that the acting device's branch holds to another branch: the
    /// <c>TransferOut</c> of the two movements a transfer is made of
    /// (v2.0_DATA_MODEL §15.3). From here the stock is «في الطريق» — away from
    /// the source, not yet at the destination — until it is received or put
    /// back (§15.7).
    /// </summary>
    /// <param name="toBranchId">The branch it goes to.</param>
    /// <param name="lines">
    /// What goes, each line against a batch of the acting device's own branch.
    /// Quantities are in base units (v1.1_DATA_MODEL §18.11); they must be
    /// positive whole base units.
    /// </param>
    /// <param name="notes">Optional, would be written on the document.</param>
    /// <param name="actingAppUserId">
    /// The authenticated user — the same scope-control discipline the purchase
    /// returns use (v1.1_DATA_MODEL F26): a branch manager sends for the
    /// branches they run (§18.5).
    /// </param>
    public Task<SentBranchTransfer> SendAsync(
        Guid toBranchId,
        IReadOnlyList<BranchTransferLineRequest> lines,
        string? notes,
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        // Every line must have a positive quantity; a zero or negative line refuses the whole
        // transfer before the gate is entered.
        ArgumentNullException.ThrowIfNull(lines);
        if (lines.Count == 0)
        {
            throw new ArgumentException(
                "A transfer with no lines moves nothing.", nameof(lines));
        }
        foreach (var request in lines)
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(request.QtyBase, "line.QtyBase");
        }

        // The ids and the clock reading are taken before entering the gate, so the whole write,
        // every derived id and the business date share one instant.
        var transferId = AlsaNor.Core.Ids.Ids.NewId();
        var txnId = TxnId.New();
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        // All seven tables written by the send are declared up front in the write intent.
        return _gate.ExecuteAsync(
            WriteIntent.On(
                "branch_transfers", "branch_transfer_lines", "stock_movements",
                "item_batches", "number_sequences", "outbox_messages", "sync_gate"),
            async (connection, ct) => await SendCoreAsync(
                    connection, transferId, toBranchId, lines, notes ?? string.Empty,
                    actingAppUserId, txnId, nowUtcMs, ct)
                .ConfigureAwait(false),
            cancellationToken);
    }

    private static async Task<SentBranchTransfer> SendCoreAsync(
        SqliteConnection connection,
        Guid transferId,
        Guid toBranchId,
        IReadOnlyList<BranchTransferLineRequest> lines,
        string notes,
        Guid actingAppUserId,
        Guid txnId,
        long nowUtcMs,
        CancellationToken ct)
    {
        var settings = await SaleContextReader.ReadTenantAsync(connection, ct).ConfigureAwait(false);
        // v2.0.2: the prefix comes from the delivering branch's location code
        // row (v2.0_DATA_MODEL §3.1) — a transfer numbered under the old
        // device code is no tenant's invoice.
        var identity = await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);
        var deviceId = identity.Item1;
        var fromBranchId = identity.Item2;
        var deviceCode = identity.Item3;
        var dbInstanceId = identity.Item4;
        var wireId = identity.Item5;

        // One BusinessCalendar reads the clock once; two calls could straddle
        // midnight (v1.1_DEVELOPMENT_PLAN §7.1.2).
        var calendarClock = new FixedInstantClock(nowUtcMs);
        var businessDate = new BusinessCalendar(
                calendarClock, settings.TimeZoneId, settings.DayCutoffMinutes)
            .BusinessDate();

        // Address guards — read under the write, so an approval or a delete
        // that rides in while this runs still matters (P1 note §1).
        if (toBranchId == fromBranchId)
        {
            throw new BranchTransferRefusedException(
                "a branch cannot transfer to itself: the two movements would cancel out in one place");
        }
        // The destination is read inside the gated write, so a hide or an approval change made
        // concurrently is seen here, not after the transfer is written.
        var destination = await BranchService.ReadBranchAsync(connection, toBranchId, ct)
            .ConfigureAwait(false);
        if (destination is null)
        {
            throw new UnknownBranchException(toBranchId);
        }
        // Hidden branches may not receive stock, even though the row still exists.
        if (!destination.IsActive)
        {
            // Destination is administration that went away; stock may not be
            // scoped to a branch that no report will show (§18.1 discipline).
            throw new BranchTransferRefusedException(
                "the destination branch is hidden");
        }
        // The comparison is ordinal and exact, so any approval state other than "Approved" refuses
        // the transfer.
        if (!string.Equals(
                destination.ApprovalState, "Approved", StringComparison.Ordinal))
        {
            // A branch is pending approval until head office signs it in
            // (v2.0.2: the seeded second branch must be approved before stock
            // may move toward it).
            throw new BranchTransferRefusedException(
                "the destination branch is still «بانتظار الموافقة»; nothing may be scoped to it yet");
        }

        // One number for the whole document (§3.1: BR-<code>-…).
        var transferNumber = await NumberSequenceAllocator.NextFormattedAsync(
                connection, NumberSequences.BranchTransfer, deviceCode,
                string.Empty, nowUtcMs, ct)
            .ConfigureAwait(false);

        await using (var head = WriteGate.CreateCommand(connection))
        {
            // The head is written as 'Sent' straight away. There is no draft state, and stock
            // leaves the source in the same write that records the document.
            head.CommandText =
                "INSERT INTO branch_transfers\n" +
                "    (id, transfer_number, from_branch_id, to_branch_id, status, sent_at_utc,\n" +
                "     sent_by_user_id, business_date, notes, device_id, created_at_utc)\n" +
                "VALUES\n" +
                "    (@id, @number, @from, @to, 'Sent', @now, @user, @date, @notes, @device, @now);";
            head.Parameters.Add(Blob("@id", transferId));
            head.Parameters.Add(new SqliteParameter("@number", transferNumber));
            head.Parameters.Add(Blob("@from", fromBranchId));
            head.Parameters.Add(Blob("@to", toBranchId));
            head.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
            head.Parameters.Add(Blob("@user", actingAppUserId));
            head.Parameters.Add(new SqliteParameter("@date", businessDate));
            head.Parameters.Add(new SqliteParameter("@notes", notes));
            head.Parameters.Add(Blob("@device", deviceId));
            await head.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        var outboxContext = new OutboxContext(
            DeviceId: deviceId, DeviceWireId: wireId,
            BranchId: fromBranchId, DbInstanceId: dbInstanceId,
            TxnId: txnId, NowUtcMs: nowUtcMs, ActorUserId: actingAppUserId);

        var totalCost = 0L;
        var lineNo = 0;
        foreach (var request in lines)
        {
            lineNo++;
            // A missing or deleted batch refuses the whole transfer. Because everything runs
            // inside one gated write, the head row and the earlier lines already written go with
            // it.
            var batch = await ReadBatchAsync(connection, request.ItemBatchId, ct).ConfigureAwait(false)
                ?? throw new BranchTransferRefusedException(
                    string.Format(CultureInfo.InvariantCulture,
                        "Batch {0} does not exist.", request.ItemBatchId));
            // Every line must draw from a batch that already belongs to the sending branch. A
            // foreign batch is refused before its line or its movement is written.
            if (batch.BranchId != fromBranchId)
            {
                // A device sends out of its OWN stock (§18.5) — from a branch
                // it administers or from "الكل" (§18.11.5). Two branches must
                // not race over one batch, so a foreign batch is not movable.
                throw new BranchTransferRefusedException(
                    string.Format(CultureInfo.InvariantCulture,
                        "Batch {0} belongs to another branch; this device may only send its own stock.",
                        request.ItemBatchId));
            }

            // Line and movement ids are derived from the transfer id, the send instant and the
            // 1-based line position. Resending the same transfer id at the same instant therefore
            // gives the same ids, and a two-line transfer gets "transfer-line-1" and
            // "transfer-line-2".
            var lineId = SaleContextReader.DerivedId(transferId, nowUtcMs, "transfer-line-" + lineNo.ToString(CultureInfo.InvariantCulture));
            var movementId = SaleContextReader.DerivedId(transferId, nowUtcMs, "transfer-out-" + lineNo.ToString(CultureInfo.InvariantCulture));

            await using (var insert = WriteGate.CreateCommand(connection))
            {
                insert.CommandText =
                    "INSERT INTO branch_transfer_lines\n" +
                    "    (id, transfer_id, item_id, from_batch_id, qty_base, unit_cost, line_no,\n" +
                    "     created_at_utc)\n" +
                    "VALUES\n" +
                    "    (@id, @transfer, @item, @batch, @qty, @cost, @lineNo, @now);";
                insert.Parameters.Add(Blob("@id", lineId));
                insert.Parameters.Add(Blob("@transfer", transferId));
                insert.Parameters.Add(Blob("@item", batch.ItemId));
                insert.Parameters.Add(Blob("@batch", request.ItemBatchId));
                insert.Parameters.Add(new SqliteParameter("@qty", request.QtyBase));
                insert.Parameters.Add(new SqliteParameter("@cost", batch.PurchasePriceMilli));
                insert.Parameters.Add(new SqliteParameter("@lineNo", lineNo));
                insert.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // Every movement takes its own device sequence value from the same allocator the other
            // movement writers share. Taking it once per line, inside the gate, keeps the values
            // increasing without gaps inside this write.
            var seq = await NumberSequenceAllocator.NextValueAsync(
                    connection, NumberSequences.DeviceSeqStockMovements,
                    string.Empty, nowUtcMs, ct)
                .ConfigureAwait(false);
            await StockMovementWriter.ApplyAsync(
                    connection,
                    new MovementRequest(
                        MovementId: movementId,
                        BranchId: fromBranchId,
                        MovementType: "TransferOut",
                        ItemId: batch.ItemId,
                        ItemBatchId: request.ItemBatchId,
                        QtyDelta: -request.QtyBase,
                        UnitCostMilli: batch.PurchasePriceMilli,
                        UnitPriceMilli: 0,
                        SourceDocType: "Transfer",
                        SourceDocId: transferId,
                        SourceDocLineId: lineId,
                        ReasonCode: string.Empty,
                        Notes: transferNumber,
                        AppUserId: actingAppUserId,
                        ApprovedByUserId: null,
                        DeviceId: deviceId,
                        DeviceSequence: seq,
                        OccurredAtUtc: nowUtcMs,
                        BusinessDate: businessDate,
                        MovementRole: "Main"),
                    ct)
                .ConfigureAwait(false);

            // Cost of what has left — the source's unit cost times the base
            // units, the same arithmetic variance.cost_value uses (§15.6).
            totalCost = checked(totalCost + request.QtyBase * batch.PurchasePriceMilli);
        }

        // The sent record carries the line count and total cost in its payload, but not the lines
        // themselves.
        await OutboxWriter.AppendAsync(
                connection, outboxContext,
                new OutboxRow(
                    Id: transferId, EntityType: "BranchTransfer", EntityId: transferId,
                    Operation: OutboxOperation.Insert, LedgerClass: "money",
                    ParentType: "BranchTransfer", ParentId: transferId,
                    PayloadJson: new CanonicalJsonBuilder()
                        .AddId("transfer_id", transferId)
                        .Add("transfer_number", transferNumber)
                        .AddId("from_branch_id", fromBranchId)
                        .AddId("to_branch_id", toBranchId)
                        .Add("status", "Sent")
                        .Add("line_count", (long)lines.Count)
                        .Add("total_cost", totalCost)
                        .Build(),
                    DependsOn: Array.Empty<Guid>(),
                    100),
                ct)
            .ConfigureAwait(false);

        return new SentBranchTransfer(transferId, transferNumber, totalCost);
    }

    // ------------------------------------------------------------------
    // Receiving
    // ------------------------------------------------------------------

    /// <summary>
    /// The destination taking delivery of a sent transfer (v2.0_DATA_MODEL
    /// §15.7): a <c>TransferIn</c> against the destination's batch for each
    /// line — the same batch and location code the branch uses for that item,
    /// resolved from its own item rows (v2.0_DEVELOPMENT §17) — and the
    /// transfer settles as <c>Received</c>. The stock stops being «في الطريق»
    /// and becomes the destination branch's own in the same sweep; the source
    /// branch's report stops seeing it at the same moment, not at a
    /// synchronisation (§17).
    /// </summary>
    public Task ReceiveAsync(
        Guid transferId,
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        var txnId = TxnId.New();
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        // Receive and cancel declare the same tables as send, because a receipt may insert a
        // destination batch and every settle writes movements.
        return _gate.ExecuteAsync(
            WriteIntent.On(
                "branch_transfers", "branch_transfer_lines", "stock_movements",
                "item_batches", "number_sequences", "outbox_messages", "sync_gate"),
            async (connection, ct) => await SettleCoreAsync(
                    connection, transferId, actingAppUserId, receiving: true,
                    txnId, nowUtcMs, ct)
                .ConfigureAwait(false),
            cancellationToken);
    }

    /// <summary>
    /// Puts a sent transfer's stock back at the source (v2.0_DATA_MODEL
    /// §15.7): a <c>TransferIn</c> at the source for each line — the same
    /// quantity and the recorded cost — settling the transfer as
    /// <c>Cancelled</c>.
    /// </summary>
    public Task CancelAsync(
        Guid transferId,
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        var txnId = TxnId.New();
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(
            WriteIntent.On(
                "branch_transfers", "branch_transfer_lines", "stock_movements",
                "item_batches", "number_sequences", "outbox_messages", "sync_gate"),
            async (connection, ct) => await SettleCoreAsync(
                    connection, transferId, actingAppUserId, receiving: false,
                    txnId, nowUtcMs, ct)
                .ConfigureAwait(false),
            cancellationToken);
    }

    private static async Task<bool> SettleCoreAsync(
        SqliteConnection connection,
        Guid transferId,
        Guid actingAppUserId,
        bool receiving,
        Guid txnId,
        long nowUtcMs,
        CancellationToken ct)
    {
        var settings = await SaleContextReader.ReadTenantAsync(connection, ct).ConfigureAwait(false);
        // v2.0.2: thisDevice.branchId is the position, not the taker
        // (v2.0_DATA_MODEL §3.2). Both the "each settles on the device that
        // took the request" rule and the cancel-back's owner are the ACTIVE
        // BRANCH's check now — the request moves between them, the caller
        // should not (§3.3 simplification, documented in detail §25.1).
        var identity = await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);
        var deviceId = identity.Item1;
        var activeBranchId = identity.Item2;
        var dbInstanceId = identity.Item4;
        var wireId = identity.Item5;

        var calendarClock = new FixedInstantClock(nowUtcMs);
        var businessDate = new BusinessCalendar(
                calendarClock, settings.TimeZoneId, settings.DayCutoffMinutes)
            .BusinessDate();

        var head = await ReadHeadAsync(connection, transferId, ct).ConfigureAwait(false)
            ?? throw new BranchTransferRefusedException(
                string.Format(CultureInfo.InvariantCulture,
                    "Transfer {0} does not exist.", transferId));
        // Only 'Sent' transfers settle. 'Received' and 'Cancelled' are final, and a second settle
        // would move the stock a second time.
        if (!string.Equals(head.Status, "Sent", StringComparison.Ordinal))
        {
            // A transfer settles once: received past it or cancelled past it,
            // the stock has found its other home already.
            throw new BranchTransferRefusedException(
                string.Format(CultureInfo.InvariantCulture,
                    "Transfer {0} is already {1}; its stock has moved and cannot move again.",
                    head.TransferNumber, head.Status));
        }

        // Only the destination takes delivery and only the source cancels:
        // the acting device's active branch must be the side this settle
        // belongs to.
        var settlingBranchId = receiving ? head.ToBranchId : head.FromBranchId;
        // Receiving is allowed only from the destination's active branch, and cancelling only from
        // the source's. The same settle routine serves both, so this check is what keeps each side
        // to its own action.
        if (activeBranchId != settlingBranchId)
        {
            throw new BranchTransferRefusedException(
                receiving
                    ? "only the receiving branch may take delivery of this transfer"
                    : "only the sending branch may cancel this transfer");
        }

        // The lines are read in line_no order, so settle movements are written in the same order
        // as the ones made at send time.
        var lines = await ReadLinesAsync(connection, transferId, ct).ConfigureAwait(false);

        var outboxContext = new OutboxContext(
            DeviceId: deviceId, DeviceWireId: wireId,
            BranchId: activeBranchId, DbInstanceId: dbInstanceId,
            TxnId: txnId, NowUtcMs: nowUtcMs, ActorUserId: actingAppUserId);

        foreach (var line in lines)
        {
            Guid targetBatchId;
            if (receiving)
            {
                var sourceBatch = await ReadBatchAsync(connection, line.FromBatchId, ct).ConfigureAwait(false)
                    ?? throw new BranchTransferRefusedException(
                        string.Format(CultureInfo.InvariantCulture,
                            "The batch transfer line {0} left is gone.", line.LineNo));
                // A receipt needs the source batch only to copy its batch number, expiry and
                // prices. If that batch has since been deleted, the whole receipt is refused
                // rather than creating a batch with guessed values.
                targetBatchId = await FindOrCreateDestinationBatchAsync(
                        connection, head.ToBranchId, sourceBatch, line, deviceId,
                        actingAppUserId, nowUtcMs, ct)
                    .ConfigureAwait(false);

                // The destination batch is recorded on the line so that the line holds both ends
                // of the move, from_batch_id and to_batch_id.
                await using var map = WriteGate.CreateCommand(connection);
                map.CommandText =
                    "UPDATE branch_transfer_lines SET to_batch_id = @batch WHERE id = @id;";
                map.Parameters.Add(Blob("@batch", targetBatchId));
                map.Parameters.Add(Blob("@id", line.Id));
                await map.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            else
            {
                // Cancel puts the stock back where it came from; the same
                // batch, honestly — another device has not raced into it
                // because an outbox hasn't moved by then (§17).
                targetBatchId = line.FromBatchId;
            }

            var seq = await NumberSequenceAllocator.NextValueAsync(
                    connection, NumberSequences.DeviceSeqStockMovements,
                    string.Empty, nowUtcMs, ct)
                .ConfigureAwait(false);
            // Movement ids use a different prefix for receive and for cancel. A transfer settles
            // only once, but the two kinds of id still never collide with each other or with the
            // "transfer-out-" ids written at send time.
            var movementId = SaleContextReader.DerivedId(
                transferId, nowUtcMs,
                (receiving ? "transfer-in-" : "transfer-back-") + line.LineNo.ToString(CultureInfo.InvariantCulture));
            await StockMovementWriter.ApplyAsync(
                    connection,
                    new MovementRequest(
                        MovementId: movementId,
                        BranchId: receiving ? head.ToBranchId : head.FromBranchId,
                        MovementType: "TransferIn",
                        ItemId: line.ItemId,
                        ItemBatchId: targetBatchId,
                        QtyDelta: line.QtyBase,
                        UnitCostMilli: line.UnitCostMilli,
                        UnitPriceMilli: 0,
                        SourceDocType: "Transfer",
                        SourceDocId: transferId,
                        SourceDocLineId: line.Id,
                        ReasonCode: string.Empty,
                        Notes: receiving
                            ? head.TransferNumber
                            : head.TransferNumber + " (ملغى)",
                        AppUserId: actingAppUserId,
                        ApprovedByUserId: null,
                        DeviceId: deviceId,
                        DeviceSequence: seq,
                        OccurredAtUtc: nowUtcMs,
                        BusinessDate: businessDate,
                        MovementRole: "Main"),
                    ct)
                .ConfigureAwait(false);
        }

        var status = receiving ? "Received" : "Cancelled";
        await using (var settle = WriteGate.CreateCommand(connection))
        {
            // The guard "AND status = 'Sent'" repeats the earlier status check inside the
            // statement that does the write. The row count checked below then decides which of two
            // concurrent settles succeeds.
            settle.CommandText =
                "UPDATE branch_transfers\n" +
                "   SET status = @status, settled_at_utc = @now, settled_by_user_id = @user\n" +
                " WHERE id = @id AND status = 'Sent';";
            settle.Parameters.Add(new SqliteParameter("@status", status));
            settle.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
            settle.Parameters.Add(Blob("@user", actingAppUserId));
            settle.Parameters.Add(Blob("@id", transferId));
            var affected = await settle.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            // Zero rows means the status was no longer 'Sent' when the UPDATE ran. Throwing here
            // abandons every line's TransferIn movement written above, so a transfer can never be
            // settled twice.
            if (affected != 1)
            {
                // Lost a race against another settle: SELECT and UPDATE are
                // not one consistent read in SQLite; the WHERE clause and
                // this check are the decided-once rule.
                throw new BranchTransferRefusedException(
                    string.Format(CultureInfo.InvariantCulture,
                        "Transfer {0} was settled by somebody else while this one was running.",
                        head.TransferNumber));
            }
        }

        // The settle record's row id is derived from the settle instant, so it never reuses the
        // row id the send wrote, which was the transfer id itself.
        await OutboxWriter.AppendAsync(
                connection, outboxContext,
                new OutboxRow(
                    Id: SaleContextReader.DerivedId(transferId, nowUtcMs, "transfer-settle"),
                    EntityType: "BranchTransfer", EntityId: transferId,
                    Operation: OutboxOperation.Insert, LedgerClass: "money",
                    ParentType: "BranchTransfer", ParentId: transferId,
                    PayloadJson: new CanonicalJsonBuilder()
                        .AddId("transfer_id", transferId)
                        .Add("transfer_number", head.TransferNumber)
                        .Add("status", status)
                        .AddId("settled_by_user_id", actingAppUserId)
                        .Build(),
                    DependsOn: Array.Empty<Guid>(),
                    100),
                ct)
            .ConfigureAwait(false);

        return true;
    }

    /// <summary>
    /// Reuses the destination branch's own batch and location code for the
    /// item being moved, or creates one — the same twice-key rule the
    /// purchase and return writers apply (v2.0_DEVELOPMENT §17: a no-location
    /// item still gets one per branch).
    /// </summary>
    private static async Task<Guid> FindOrCreateDestinationBatchAsync(
        SqliteConnection connection,
        Guid toBranchId,
        TransferBatch source,
        TransferLine line,
        Guid deviceId,
        Guid actingAppUserId,
        long nowUtcMs,
        CancellationToken ct)
    {
        await using (var find = WriteGate.CreateCommand(connection))
        {
            // A destination batch matches only on the same branch, item, batch number and expiry.
            // It must also not be tied to a purchase invoice line and must not be deleted. Any
            // other combination gets a fresh batch rather than mixing stock from different
            // purchases.
            find.CommandText =
                "SELECT id FROM item_batches\n" +
                " WHERE branch_id = @branch AND item_id = @item AND batch_no = @batchNo\n" +
                "   AND expiry_date = @expiry AND purchase_invoice_line_id IS NULL\n" +
                "   AND is_deleted = 0;";
            find.Parameters.Add(Blob("@branch", toBranchId));
            find.Parameters.Add(Blob("@item", source.ItemId));
            find.Parameters.Add(new SqliteParameter("@batchNo", source.BatchNo));
            find.Parameters.Add(new SqliteParameter("@expiry", source.ExpiryDate));
            // Reusing an existing batch leaves its own prices and location untouched; only the
            // movement adds the quantity.
            if (await find.ExecuteScalarAsync(ct).ConfigureAwait(false) is byte[] existing)
            {
                return GuidBigEndian.FromBytes(existing);
            }
        }

        // Deterministic from the line, so a replayed or erased receipt derives
        // the same destination batch instead of inventing a new one.
        var batchId = SaleContextReader.DerivedId(line.Id, nowUtcMs, "transfer-dest-batch");

        // The destination's own location code for this item, from ITS item
        // row (v2.0_DEVELOPMENT §17): the receiving branch keeps its own
        // placement and never inherits the sender's location metadata.
        var destinationLocation = await PurchaseReceivingService.ReadHomeLocationAsync(
                connection, toBranchId, source.ItemId, ct)
            .ConfigureAwait(false);

        await using var command = WriteGate.CreateCommand(connection);
        // The new batch starts with qty_on_hand_base 0 and qty_received_base equal to the line
        // quantity. The TransferIn movement written after this returns is what brings the on-hand
        // stock up. Seeding on-hand here as well would count the delivery twice.
        command.CommandText =
            "INSERT INTO item_batches\n" +
            "    (id, branch_id, item_id, batch_no, expiry_date, purchase_price, sale_price,\n" +
            "     pack_sale_price, pack_purchase_price, units_per_pack_snapshot,\n" +
            "     location_code,\n" +
            "     qty_received_base, qty_on_hand_base, received_at_utc, status,\n" +
            "     created_at_utc, created_by_user_id, updated_at_utc, updated_by_user_id,\n" +
            "     updated_by_device_id)\n" +
            "VALUES\n" +
            "    (@id, @branch, @item, @batchNo, @expiry, @purchase, @sale,\n" +
            "     @packSale, @packPurchase, @unitsPerPack,\n" +
            "     @location,\n" +
            "     @qty, 0, @now, 'Active',\n" +
            "     @now, @user, @now, @user, @device);";
        command.Parameters.Add(Blob("@id", batchId));
        command.Parameters.Add(Blob("@branch", toBranchId));
        command.Parameters.Add(Blob("@item", source.ItemId));
        command.Parameters.Add(new SqliteParameter("@batchNo", source.BatchNo));
        command.Parameters.Add(new SqliteParameter("@expiry", source.ExpiryDate));
        // The destination's purchase price is the cost recorded on the transfer line, not the
        // source batch's current price. That keeps the TransferIn cost equal to the TransferOut
        // cost even if the source batch was repriced in between.
        command.Parameters.Add(new SqliteParameter("@purchase", line.UnitCostMilli));
        command.Parameters.Add(new SqliteParameter("@sale", source.SalePriceMilli));
        command.Parameters.Add(new SqliteParameter("@packSale", source.PackSalePriceMilli));
        command.Parameters.Add(new SqliteParameter("@packPurchase", source.PackPurchasePriceMilli));
        command.Parameters.Add(new SqliteParameter("@unitsPerPack", source.UnitsPerPackSnapshot));
        command.Parameters.Add(new SqliteParameter("@location", destinationLocation));
        command.Parameters.Add(new SqliteParameter("@qty", line.QtyBase));
        command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
        command.Parameters.Add(Blob("@user", actingAppUserId));
        command.Parameters.Add(Blob("@device", deviceId));
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        return batchId;
    }

    // ------------------------------------------------------------------
    // Reads — run on the gated write's own connection, so what they read
    // is acted on inside the same gated section (P1 note §1).
    // ------------------------------------------------------------------

    private static async Task<TransferHead?> ReadHeadAsync(
        SqliteConnection connection, Guid transferId, CancellationToken ct)
    {
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText =
            "SELECT id, transfer_number, from_branch_id, to_branch_id, status FROM branch_transfers WHERE id = @id;";
        command.Parameters.Add(Blob("@id", transferId));
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await reader.ReadAsync(ct).ConfigureAwait(false)
            ? new TransferHead(
                GuidBigEndian.FromBytes((byte[])reader[0]),
                reader.GetString(1),
                GuidBigEndian.FromBytes((byte[])reader[2]),
                GuidBigEndian.FromBytes((byte[])reader[3]),
                reader.GetString(4))
            : null;
    }

    private static async Task<IReadOnlyList<TransferLine>> ReadLinesAsync(
        SqliteConnection connection, Guid transferId, CancellationToken ct)
    {
        var rows = new List<TransferLine>();
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText =
            "SELECT id, line_no, item_id, from_batch_id, qty_base, unit_cost FROM branch_transfer_lines WHERE transfer_id = @id ORDER BY line_no;";
        command.Parameters.Add(Blob("@id", transferId));
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            rows.Add(new TransferLine(
                GuidBigEndian.FromBytes((byte[])reader[0]),
                reader.GetInt32(1),
                GuidBigEndian.FromBytes((byte[])reader[2]),
                GuidBigEndian.FromBytes((byte[])reader[3]),
                reader.GetInt64(4),
                reader.GetInt64(5)));
        }
        return rows;
    }

    private static async Task<TransferBatch?> ReadBatchAsync(
        SqliteConnection connection, Guid batchId, CancellationToken ct)
    {
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText =
            "SELECT branch_id, item_id, batch_no, expiry_date, purchase_price, sale_price,\n" +
            "       pack_sale_price, pack_purchase_price, units_per_pack_snapshot\n" +
            "  FROM item_batches\n" +
            " WHERE id = @id AND is_deleted = 0;";
        command.Parameters.Add(Blob("@id", batchId));
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await reader.ReadAsync(ct).ConfigureAwait(false)
            ? new TransferBatch(
                GuidBigEndian.FromBytes((byte[])reader[0]),
                GuidBigEndian.FromBytes((byte[])reader[1]),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetInt64(4),
                reader.GetInt64(5),
                reader.GetInt64(6),
                reader.GetInt64(7),
                reader.GetInt32(8))
            : null;
    }

    /// <summary>
    /// Guids are stored as big-endian blobs. Every id compared in SQL must go through this helper,
    /// or it will not match the stored bytes.
    /// </summary>
    private static SqliteParameter Blob(string name, Guid value)
    {
        return new SqliteParameter(name, SqliteType.Blob)
        {
            Value = GuidBigEndian.ToBytes(value),
        };
    }

    /// <summary>
    /// The transfer's «بداية المسار» per branch anyone may read (v2.0_DATA_MODEL
    /// §15.7) — denormalised multi-code names, so the HUB's transfer list does
    /// not open a second round trip per row to look them up.
    /// </summary>
    internal const string ListSql =
        "SELECT t.id, t.transfer_number,\n" +
        "       t.from_branch_id, fb.name_ar,\n" +
        "       t.to_branch_id,   tb.name_ar,\n" +
        "       t.status, t.sent_at_utc, t.business_date,\n" +
        "       (SELECT COUNT(*)                    FROM branch_transfer_lines l WHERE l.transfer_id = t.id),\n" +
        "       (SELECT COALESCE(SUM(l.qty_base * l.unit_cost), 0)\n" +
        "          FROM branch_transfer_lines l WHERE l.transfer_id = t.id)\n" +
        "  FROM branch_transfers t\n" +
        "  JOIN branches fb ON fb.id = t.from_branch_id\n" +
        "  JOIN branches tb ON tb.id = t.to_branch_id\n" +
        " WHERE t.from_branch_id = @branch OR t.to_branch_id = @branch\n" +
        " ORDER BY t.sent_at_utc DESC;";

    private sealed record TransferHead(
        Guid Id, string TransferNumber, Guid FromBranchId, Guid ToBranchId, string Status);

    private sealed record TransferLine(
        Guid Id, int LineNo, Guid ItemId, Guid FromBatchId, long QtyBase, long UnitCostMilli);

    private sealed record TransferBatch(
        Guid BranchId,
        Guid ItemId,
        string BatchNo,
        string ExpiryDate,
        long PurchasePriceMilli,
        long SalePriceMilli,
        long PackSalePriceMilli,
        long PackPurchasePriceMilli,
        int UnitsPerPackSnapshot);

    /// <summary>
    /// One clock reading for the document's business day — see
    /// <see cref="SendCoreAsync"/>'s note (v1.1_DEVELOPMENT_PLAN §7.1.2:
    /// "جميع وثائق يوم الأعمال الجديدة تقرأ واحدة"), because the day the
    /// sending branch's report counts this under
    /// (v2.0_DATA_MODEL §15.7/§18.3) is this one's.
    /// </summary>
    private sealed class FixedInstantClock : IClock
    {
        private readonly long _unixMs;

        public FixedInstantClock(long unixMs) => _unixMs = unixMs;

        public long UnixMillisecondsUtc() => _unixMs;

        public DateTimeOffset UtcNow() => DateTimeOffset.FromUnixTimeMilliseconds(_unixMs);
    }
}
