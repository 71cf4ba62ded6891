/*
 * Pushes the outbox to the cloud in leased batches and settles every sent row from the server's
 * answer for its transaction group. FlushOnceAsync checks enrolment and the gate state, then reads
 * eligible rows up to the circuit breaker's event budget and plans whole groups under the byte
 * cap. It marks those rows InFlight under a fresh batch id and sends one push. On failure
 * ReleaseAsync marks the rows Failed; on success SettleAsync settles them. RecoverInFlightAsync
 * deals with rows an interrupted push left InFlight, and CleanupAsync prunes old acknowledged rows
 * and finished batches at most hourly unless forced. All writes go through the main database write
 * gate, while reads use separate read connections.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Sync.Wire;
using AlsaNor.Core.Time;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Sync;

/// <summary>
/// The push half: leases the head of the outbox (whole transaction groups, in device order, within the circuit's
/// event budget and <see cref="SyncFlushLimits"/>), sends it as one <see cref="PushRequest"/>, and settles each row
/// from the server's answer for its group: accepted and duplicate rows are acknowledged, buffered and deferred rows
/// wait to be sent again, a last-writer-wins refusal becomes a conflict row, and a quarantined row is kept byte for
/// byte in <c>sync_quarantine</c> (a money one is also flagged to the cloud).
/// </summary>
public sealed partial class OutboxFlusher
{
    /// <summary>The gate states in which nothing is pushed.</summary>
    public static readonly FrozenSet<string> PushBlockingGateStates = new[]
    {
        "awaiting_activation", "awaiting_baseline", "sync_revoked", "hard_lock", "tenant_suspended",
        "halted_integrity", "halted_security", "sync_unauthenticated",
    }.ToFrozenSet(StringComparer.Ordinal);

    private const string ReadEligibleSql = """
        SELECT sequence, message_id, txn_id, chain_device_id, device_seq, idempotency_key, hlc, occurred_at_utc,
               entity_type, entity_id, operation, ledger_class, schema_version, row_hash, prev_hash, payload,
               depends_on, part_no, part_count, batch_id, attempt_count, db_instance_id, actor_user_id, row_hash_ver
          FROM outbox_messages
         WHERE status IN ('Pending','Failed','Buffered')
         ORDER BY sequence
         LIMIT @limit;
        """;

    /// <summary>
    /// This query has no limit, because recovery must see every row left InFlight. Its columns
    /// match ReadEligibleSql so that the same reader can parse both.
    /// </summary>
    private const string ReadInFlightSql = """
        SELECT sequence, message_id, txn_id, chain_device_id, device_seq, idempotency_key, hlc, occurred_at_utc,
               entity_type, entity_id, operation, ledger_class, schema_version, row_hash, prev_hash, payload,
               depends_on, part_no, part_count, batch_id, attempt_count, db_instance_id, actor_user_id, row_hash_ver
          FROM outbox_messages
         WHERE status = 'InFlight'
         ORDER BY sequence;
        """;

    /// <summary>
    /// A batch row starts with result InFlight. FinishBatchSql later records its end time, counts
    /// and final result.
    /// </summary>
    private const string InsertBatchSql = """
        INSERT INTO sync_batches (id, direction, started_at_utc, message_count, bytes_sent, result)
        VALUES (@id, 'Push', @now, @messages, @bytes, 'InFlight');
        """;

    /// <summary>
    /// duration_ms is clamped at zero, so a clock that moved backwards between start and finish
    /// cannot store a negative duration.
    /// </summary>
    private const string FinishBatchSql = """
        UPDATE sync_batches
           SET finished_at_utc = @now, accepted_count = @accepted, rejected_count = @rejected,
               http_status = @status, result = @result, error_text = @error,
               duration_ms = MAX(0, @now - started_at_utc)
         WHERE id = @id;
        """;

    private readonly ISyncTransport _transport;
    private readonly IMainDbWriteGate _gate;
    private readonly IMainDbConnectionSource _reads;
    private readonly ISyncCircuitBreaker _circuit;
    private readonly ICloudCredentialStore _credentials;
    private readonly ILedgerFlagPublisher _ledgerFlags;
    private readonly IClock _clock;
    private readonly ILogger<OutboxFlusher> _log;
    /// <summary>
    /// Unix milliseconds of the last cleanup run, read and written through Interlocked so the
    /// 64-bit value is never torn. It starts at zero, so the first unforced call finds more than an
    /// hour has passed and runs.
    /// </summary>
    private long _lastCleanupUnixMs;

    public OutboxFlusher(
        ISyncTransport transport, IMainDbWriteGate gate, IMainDbConnectionSource reads, ISyncCircuitBreaker circuit,
        ICloudCredentialStore credentials, ILedgerFlagPublisher ledgerFlags, IClock clock, ILogger<OutboxFlusher> log)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(reads);
        ArgumentNullException.ThrowIfNull(circuit);
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(ledgerFlags);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(log);
        _transport = transport;
        _gate = gate;
        _reads = reads;
        _circuit = circuit;
        _credentials = credentials;
        _ledgerFlags = ledgerFlags;
        _clock = clock;
        _log = log;
    }

    /// <summary>Whether a push may run in <paramref name="gateState"/>; a missing row blocks it.</summary>
    public static bool GateAllowsPush(string? gateState) =>
        gateState is not null && !PushBlockingGateStates.Contains(gateState);

    /// <inheritdoc />
    public async Task<OutboxFlushOutcome> FlushOnceAsync(CancellationToken cancellationToken)
    {
        // The credentials are read once. The same snapshot supplies both the enrolment check and
        // the device wire id sent in the request.
        CloudCredentials credentials = _credentials.Current;
        if (!credentials.IsEnrolled
            || !GateAllowsPush(await ReadGateStateAsync(_reads, cancellationToken).ConfigureAwait(false)))
        {
            return OutboxFlushOutcome.Idle;
        }

        // The read limit is the smaller of the circuit's current budget and the global event cap.
        // Peeking does not enter the circuit; TryEnter runs only after a non-empty plan is found,
        // because of the short-circuit below.
        int budget = Math.Min(_circuit.PeekEventBudget(), SyncFlushLimits.MaxEvents);
        OutboxBatchPlan plan = Plan(await ReadRowsAsync(ReadEligibleSql, budget, cancellationToken).ConfigureAwait(false), budget);
        // Returning here leaves no trace in the database, because no rows have been leased yet.
        if (plan.IsEmpty || !_circuit.TryEnter(out _))
        {
            return OutboxFlushOutcome.Idle;
        }

        // One id serves two roles: as big-endian bytes it is the database key for the rows and the
        // batch row, and in D format it is the wire batch id that RecoverInFlightAsync later asks
        // the server about.
        Guid batchId = Ids.NewId();
        var lease = new OutboxLease(plan, batchId, batchId.ToString("D"), Minted: true);
        // Rows are marked InFlight before the request is sent. If the process stops mid-push,
        // RecoverInFlightAsync finds them by that status and their batch id.
        await LeaseAsync(lease, cancellationToken).ConfigureAwait(false);

        SyncResult<PushResponse> answer = await _transport
            .PushAsync(BuildRequest(credentials.DeviceWireId, lease), lease.WireBatchId, cancellationToken).ConfigureAwait(false);
        if (answer.Value is not { } response)
        {
            // A result without a value is treated as carrying a failure.
            SyncFailure failure = answer.Failure!;
            await ReleaseAsync(lease, failure, cancellationToken).ConfigureAwait(false);
            // 401 and 403 halt the circuit. Every other failure, including a status of 0, is
            // recorded as an ordinary failure.
            if (failure.HttpStatus == 401 || failure.HttpStatus == 403)
            {
                _circuit.RecordHalt();
            }
            else
            {
                _circuit.RecordFailure();
            }

            _log.LogWarning("sync.push: batch {Batch} was not taken ({Code}); its {Count} rows wait for the next turn.",
                lease.WireBatchId, failure.Code, plan.EventCount);
            // The outcome carries the failure, with no chain breaks and no quarantines.
            return new OutboxFlushOutcome(true, failure, [], false, []);
        }

        // A response counts as circuit success even if some groups are later quarantined or
        // rejected.
        _circuit.RecordSuccess();
        IReadOnlyList<QuarantineNotice> quarantines = await SettleAsync(plan.Groups, batchId, response, cancellationToken).ConfigureAwait(false);
        // Any chain result whose status is not "ok" (compared case-insensitively) is passed back
        // to the caller as a break.
        var breaks = response.ChainResults
            .Where(chain => !string.Equals(chain.Status, "ok", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        return new OutboxFlushOutcome(true, null, breaks, response.PullRecommended, quarantines);
    }

    /// <inheritdoc />
    public async Task<InFlightRecoveryOutcome> RecoverInFlightAsync(CancellationToken cancellationToken)
    {
        // These are rows an interrupted push left InFlight, read without a limit.
        IReadOnlyList<OutboxRowSnapshot> stale = await ReadRowsAsync(ReadInFlightSql, null, cancellationToken).ConfigureAwait(false);
        if (stale.Count == 0)
        {
            // Nothing stale means no network call is made at all.
            return new InFlightRecoveryOutcome(0, 0, 0, false);
        }

        // The device counts as online only when it is enrolled and the transport reports it is
        // reachable. Otherwise every stale batch goes straight back to Pending without asking the
        // server.
        bool online = _credentials.Current.IsEnrolled && await _transport.IsOnlineAsync(cancellationToken).ConfigureAwait(false);
        int resolved = 0;
        int returned = 0;
        // Rows are grouped by the batch id they were leased under. Rows with a null batch id form
        // their own group and always go back to Pending, because there is no batch to look up.
        foreach (IGrouping<Guid?, OutboxRowSnapshot> batch in stale.GroupBy(row => row.BatchId))
        {
            OutboxGroupSnapshot[] groups = GroupsOf(batch.ToList());
            // A batch is settled from the server's stored answer only when the lookup returns a
            // value. A failed or empty lookup falls through and returns the batch's rows to
            // Pending, so they are pushed again.
            if (online && batch.Key is { } batchId
                && (await _transport.GetBatchAsync(batchId.ToString("D"), cancellationToken).ConfigureAwait(false)).Value is { } answer)
            {
                await SettleAsync(groups, batchId, answer, cancellationToken).ConfigureAwait(false);
                resolved++;
                continue;
            }

            returned += batch.Count();
            // The rows go back to Pending with the error cleared. Their old batch_id stays until
            // the next lease overwrites it.
            await SetStatusAsync(batch.Select(row => row.Sequence), "Pending", string.Empty, cancellationToken).ConfigureAwait(false);
        }

        return new InFlightRecoveryOutcome(stale.Count, resolved, returned, online);
    }

    /// <inheritdoc />
    public Task<OutboxCleanupOutcome> CleanupAsync(bool force, CancellationToken cancellationToken)
    {
        long now = _clock.UnixMillisecondsUtc();
        // Without force, a run within an hour of the last one is skipped. For example, with the
        // last run at 1,000,000 ms and now at 3,000,000 ms, the gap of 2,000,000 is below
        // 3,600,000, so nothing is deleted.
        if (!force && now - Interlocked.Read(ref _lastCleanupUnixMs) < TimeSpan.FromHours(1).TotalMilliseconds)
        {
            return Task.FromResult(new OutboxCleanupOutcome(0, 0));
        }

        // The time is recorded before the deletes run, so even a failed cleanup waits another hour
        // unless forced.
        Interlocked.Exchange(ref _lastCleanupUnixMs, now);
        // Both tables share one cutoff: older than AckRules.AckedRetentionMs before now. Only
        // Acked rows and finished batches can go; unfinished batches, with a NULL finish time, are
        // kept.
        long before = now - AckRules.AckedRetentionMs;
        return _gate.ExecuteAsync(WriteIntent.On("outbox_messages", "sync_batches"), async (connection, ct) =>
        {
            int rows = await ExecuteAsync(connection,
                "DELETE FROM outbox_messages WHERE status = 'Acked' AND updated_at_utc < @before;", ct,
                ("@before", before)).ConfigureAwait(false);
            int batches = await ExecuteAsync(connection,
                "DELETE FROM sync_batches WHERE finished_at_utc IS NOT NULL AND finished_at_utc < @before;", ct,
                ("@before", before)).ConfigureAwait(false);
            return new OutboxCleanupOutcome(rows, batches);
        }, cancellationToken);
    }

    /// <summary>The leading whole groups of <paramref name="rows"/> that fit the byte cap (a lone oversize group still goes).</summary>
    private static OutboxBatchPlan Plan(IReadOnlyList<OutboxRowSnapshot> rows, int limit)
    {
        // Each group is a whole transaction, and groups are ordered by their first sequence.
        OutboxGroupSnapshot[] groups = GroupsOf(rows);
        var chosen = new List<OutboxGroupSnapshot>();
        long bytes = 0;
        foreach (OutboxGroupSnapshot group in groups)
        {
            // The first group is always taken, even if it alone exceeds MaxBytes, so an oversize
            // transaction cannot block the queue. After that, the plan stops at the first group
            // that would cross the cap. With a cap of 100 and groups of 60, 30 and 20 bytes, the
            // first two are chosen (90 bytes) and the third would reach 110, so it is left.
            if (chosen.Count > 0 && bytes + group.PayloadBytes > SyncFlushLimits.MaxBytes)
            {
                break;
            }

            chosen.Add(group);
            bytes += group.PayloadBytes;
        }

        // When the read stopped at the row limit, the last group may be cut short: it is left for the next turn
        // unless it is all there is.
        if (rows.Count == limit && chosen.Count > 1 && chosen[^1].TxnId == rows[^1].TxnId)
        {
            // Example: with limit 50, exactly 50 rows are read and the last chosen group holds the
            // last row read. That group may continue past the limit, so it is dropped and its
            // bytes are subtracted. If the byte cap had already stopped earlier, the txn ids
            // differ and nothing is dropped. A lone chosen group is kept.
            bytes -= chosen[^1].PayloadBytes;
            chosen.RemoveAt(chosen.Count - 1);
        }

        // An empty read gives an empty plan. The event count is the total number of rows over the
        // chosen groups.
        return chosen.Count == 0
            ? OutboxBatchPlan.Empty
            : new OutboxBatchPlan(chosen, chosen.Sum(group => group.Rows.Count), bytes);
    }

    /// <summary>
    /// Rows are grouped by txn id with ordinal comparison and sorted by sequence within each group.
    /// Each group takes its device seq, sequence and ledger class from its first row. Payload size
    /// is counted in UTF-8 bytes, the same measure the byte cap in Plan uses.
    /// </summary>
    private static OutboxGroupSnapshot[] GroupsOf(IReadOnlyList<OutboxRowSnapshot> rows) => rows
        .GroupBy(row => row.TxnId, StringComparer.Ordinal)
        .Select(group => group.OrderBy(row => row.Sequence).ToList())
        .OrderBy(group => group[0].Sequence)
        .Select(group => new OutboxGroupSnapshot(
            group[0].TxnId, group[0].DeviceSeq, group[0].Sequence, group[0].LedgerClass,
            group.Sum(row => (long)Encoding.UTF8.GetByteCount(row.PayloadJson)), group))
        .ToArray();

    private static PushRequest BuildRequest(string deviceWireId, OutboxLease lease)
    {
        var groups = new List<PushGroup>();
        foreach (OutboxGroupSnapshot group in lease.Plan.Groups)
        {
            // Each outbox row becomes one event. EventType joins entity type and operation with a
            // dot, so "order" and "insert" give "order.insert". A Guid.Empty actor, stored for a
            // NULL actor column, is sent as an empty string.
            PushEvent[] events = group.Rows.Select(row => new PushEvent(
                EventId: row.MessageId.ToString("D"),
                ChainDeviceId: DeviceIdentity.ToWireId(row.ChainDeviceId),
                DeviceSeq: row.DeviceSeq,
                IdempotencyKey: row.IdempotencyKey,
                Hlc: row.Hlc,
                OccurredAtUtc: row.OccurredAtUtc,
                EntityType: row.EntityType,
                Operation: row.Operation,
                EventType: row.EntityType + "." + row.Operation,
                LedgerClass: row.LedgerClass,
                SchemaVer: row.SchemaVersion,
                RowHash: row.RowHash,
                PayloadJson: row.PayloadJson,
                DependsOn: row.DependsOn,
                PrevHash: row.PrevHash,
                Actor: new EventActor(row.ActorUserId == Guid.Empty ? string.Empty : row.ActorUserId.ToString("D"), string.Empty, string.Empty),
                RowVersion: null,
                UpdatedAtUtc: null,
                EntityId: row.EntityId.ToString("D"),
                DbInstanceId: row.DbInstanceId.ToString("D"),
                RowHashVer: row.RowHashVer)).ToArray();
            // A group's dependencies are the union of its events' depends-on ids, with duplicates
            // removed by ordinal comparison.
            groups.Add(new PushGroup(group.TxnId, true, 1, 1, group.LedgerClass,
                events.SelectMany(e => e.DependsOn).Distinct(StringComparer.Ordinal).ToArray(), events));
        }

        // One range is built per chain device across the whole batch. It runs from the prev hash
        // of that chain's lowest device seq to the row hash of its highest.
        ChainRange[] chains = lease.Plan.Groups.SelectMany(group => group.Rows)
            .GroupBy(row => row.ChainDeviceId)
            .Select(chain =>
            {
                OutboxRowSnapshot first = chain.MinBy(row => row.DeviceSeq)!;
                OutboxRowSnapshot last = chain.MaxBy(row => row.DeviceSeq)!;
                return new ChainRange(DeviceIdentity.ToWireId(chain.Key), first.DeviceSeq, last.DeviceSeq, first.PrevHash, last.RowHash);
            })
            .ToArray();
        // The sent time comes from the system clock, not the injected IClock used for the database
        // timestamps.
        return new PushRequest(deviceWireId, lease.WireBatchId, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), "local", 0, chains, groups);
    }

    private Task LeaseAsync(OutboxLease lease, CancellationToken cancellationToken)
    {
        long now = _clock.UnixMillisecondsUtc();
        long[] sequences = lease.Plan.Groups.SelectMany(group => group.Rows).Select(row => row.Sequence).ToArray();
        // Every row update and the batch insert are issued within one write-gate call. Each leased
        // row gets the batch id, its attempt count raised by one and the same timestamp.
        return _gate.ExecuteAsync(WriteIntent.On("outbox_messages", "sync_batches"), async (connection, ct) =>
        {
            foreach (long sequence in sequences)
            {
                await ExecuteAsync(connection,
                    "UPDATE outbox_messages SET status = 'InFlight', batch_id = @batch, attempt_count = attempt_count + 1, updated_at_utc = @now WHERE sequence = @sequence;",
                    ct, ("@batch", GuidBigEndian.ToBytes(lease.BatchId)), ("@now", now), ("@sequence", sequence)).ConfigureAwait(false);
            }

            return await ExecuteAsync(connection, InsertBatchSql, ct,
                ("@id", GuidBigEndian.ToBytes(lease.BatchId)), ("@now", now),
                ("@messages", (long)sequences.Length), ("@bytes", lease.Plan.PayloadBytes)).ConfigureAwait(false);
        }, cancellationToken);
    }

    private Task ReleaseAsync(OutboxLease lease, SyncFailure failure, CancellationToken cancellationToken)
    {
        long now = _clock.UnixMillisecondsUtc();
        // The stored error is the code and the message joined by a space, cut to 160 characters.
        string error = Clamp(failure.Code + " " + failure.Message);
        long[] sequences = lease.Plan.Groups.SelectMany(group => group.Rows).Select(row => row.Sequence).ToArray();
        return _gate.ExecuteAsync(WriteIntent.On("outbox_messages", "sync_batches"), async (connection, ct) =>
        {
            foreach (long sequence in sequences)
            {
                // Failed rows are eligible again at the next read, so the whole lease is retried
                // later.
                await ExecuteAsync(connection,
                    "UPDATE outbox_messages SET status = 'Failed', last_error = @error, updated_at_utc = @now WHERE sequence = @sequence;",
                    ct, ("@error", error), ("@now", now), ("@sequence", sequence)).ConfigureAwait(false);
            }

            // The batch is closed as Failed with zero accepted and rejected counts. An HTTP status
            // of 0 is stored as NULL.
            return await ExecuteAsync(connection, FinishBatchSql, ct,
                ("@id", GuidBigEndian.ToBytes(lease.BatchId)), ("@now", now), ("@accepted", 0L), ("@rejected", 0L),
                ("@status", failure.HttpStatus == 0 ? DBNull.Value : (object)failure.HttpStatus), ("@result", "Failed"),
                ("@error", error)).ConfigureAwait(false);
        }, cancellationToken);
    }

    private async Task<IReadOnlyList<QuarantineNotice>> SettleAsync(
        IReadOnlyList<OutboxGroupSnapshot> groups, Guid batchId, PushResponse response, CancellationToken cancellationToken)
    {
        long now = _clock.UnixMillisecondsUtc();
        // Answers are matched to groups by txn id with ordinal comparison, the same comparison
        // GroupsOf groups by.
        var byTxn = response.Results.ToDictionary(result => result.TxnId, StringComparer.Ordinal);
        var quarantines = new List<QuarantineNotice>();
        var moneyFlags = new List<(OutboxRowSnapshot Row, string Code)>();
        int accepted = 0;
        int rejected = 0;

        await _gate.ExecuteAsync(
            WriteIntent.On("outbox_messages", "sync_batches", "sync_gate", "sync_conflicts", "sync_quarantine"),
            async (connection, ct) =>
            {
                foreach (OutboxGroupSnapshot group in groups)
                {
                    // A group the response does not mention goes back to Pending with its error
                    // cleared.
                    if (!byTxn.TryGetValue(group.TxnId, out GroupResult? result))
                    {
                        await SetStatusAsync(connection, group.Rows.Select(row => row.Sequence), "Pending", string.Empty, now, ct).ConfigureAwait(false);
                        continue;
                    }

                    switch (result.Status)
                    {
                        // Accepted and Duplicate both count as accepted and end as Acked, which
                        // makes the rows subject to CleanupAsync after the retention period.
                        case GroupStatus.Accepted:
                        case GroupStatus.Duplicate:
                            accepted += group.Rows.Count;
                            await SetStatusAsync(connection, group.Rows.Select(row => row.Sequence), "Acked", string.Empty, now, ct).ConfigureAwait(false);
                            break;
                        // Buffered and Deferred rows keep the server's reason code and stay
                        // eligible, because Buffered is one of the statuses ReadEligibleSql reads.
                        // They are counted as neither accepted nor rejected.
                        case GroupStatus.Buffered:
                        case GroupStatus.Deferred:
                            await SetStatusAsync(connection, group.Rows.Select(row => row.Sequence), "Buffered", result.ReasonCode ?? string.Empty, now, ct).ConfigureAwait(false);
                            break;
                        case GroupStatus.RejectedLww:
                            rejected += group.Rows.Count;
                            foreach (OutboxRowSnapshot row in group.Rows)
                            {
                                // Each row's own event answer is found by matching its message id
                                // in D format. With no match, the conflict stores an empty server
                                // payload and a NULL server time.
                                EventResult? answer = result.Events.FirstOrDefault(e => e.EventId == row.MessageId.ToString("D"));
                                await ExecuteAsync(connection, """
                                    INSERT INTO sync_conflicts
                                        (id, detected_at_utc, entity_type, entity_id, outbox_sequence, conflict_type,
                                         local_payload, server_payload, local_updated_at_utc, server_updated_at_utc,
                                         server_message, is_reviewed, created_at_utc)
                                    VALUES (@id, @now, @entityType, @entityId, @sequence, 'LastWriterWinsRejected',
                                            @local, @server, @localAt, @serverAt, @message, 0, @now);
                                    """, ct,
                                    ("@id", GuidBigEndian.ToBytes(Ids.NewId())), ("@now", now),
                                    ("@entityType", row.EntityType), ("@entityId", GuidBigEndian.ToBytes(row.EntityId)),
                                    ("@sequence", row.Sequence), ("@local", row.PayloadJson),
                                    ("@server", answer?.ServerValueJson ?? string.Empty), ("@localAt", row.OccurredAtUtc),
                                    ("@serverAt", (object?)answer?.ServerUpdatedAtUtc ?? DBNull.Value),
                                    ("@message", result.ReasonCode ?? "rejected_lww")).ConfigureAwait(false);
                            }

                            await SetStatusAsync(connection, group.Rows.Select(row => row.Sequence), "Rejected", result.ReasonCode ?? "rejected_lww", now, ct).ConfigureAwait(false);
                            break;
                        case GroupStatus.Quarantined:
                            rejected += group.Rows.Count;
                            foreach (OutboxRowSnapshot row in group.Rows)
                            {
                                // A missing reason code becomes "quarantined". The same code goes
                                // into the quarantine row, the notice and any money flag.
                                string code = result.ReasonCode ?? "quarantined";
                                // ON CONFLICT(event_id) DO NOTHING means settling the same event
                                // twice, such as once more through RecoverInFlightAsync, keeps the
                                // first quarantine row. Every row in the group takes its detail
                                // from the group's first event warning. The payload is stored
                                // along with its SHA-256 and UTF-8 size.
                                await ExecuteAsync(connection, """
                                    INSERT INTO sync_quarantine
                                        (id, outbox_sequence, event_id, txn_id, ledger_class, entity_type, server_error_code,
                                         server_error_detail, original_payload, original_sha256, original_size_bytes,
                                         money_impact_minor, quarantined_at_utc, resolution)
                                    VALUES (@id, @sequence, @eventId, @txnId, @ledgerClass, @entityType, @code,
                                            @detail, @payload, @sha256, @bytes, @money, @now, 'Pending')
                                    ON CONFLICT(event_id) DO NOTHING;
                                    """, ct,
                                    ("@id", GuidBigEndian.ToBytes(Ids.NewId())), ("@sequence", row.Sequence),
                                    ("@eventId", GuidBigEndian.ToBytes(row.MessageId)), ("@txnId", row.TxnId),
                                    ("@ledgerClass", row.LedgerClass), ("@entityType", row.EntityType), ("@code", code),
                                    ("@detail", result.Events.FirstOrDefault()?.Warning ?? string.Empty),
                                    ("@payload", row.PayloadJson), ("@sha256", CanonicalJsonBuilder.Sha256Base64(row.PayloadJson)),
                                    ("@bytes", (long)Encoding.UTF8.GetByteCount(row.PayloadJson)),
                                    ("@money", MoneyImpactOf(row.PayloadJson)), ("@now", now)).ConfigureAwait(false);
                                quarantines.Add(new QuarantineNotice(row.MessageId.ToString("D"), row.TxnId, row.EntityType, row.LedgerClass, code));
                                // Money rows are only collected here. Their flags are published
                                // after the write-gate call completes.
                                if (row.LedgerClass == LedgerClasses.Money)
                                {
                                    moneyFlags.Add((row, code));
                                }
                            }

                            await SetStatusAsync(connection, group.Rows.Select(row => row.Sequence), "Quarantined", result.ReasonCode ?? "quarantined", now, ct).ConfigureAwait(false);
                            break;
                        default:
                            // A status this build does not know fails closed: the rows are sent again.
                            await SetStatusAsync(connection, group.Rows.Select(row => row.Sequence), "Pending", "unknown group status", now, ct).ConfigureAwait(false);
                            break;
                    }
                }

                // MAX keeps both server sequence marks from ever moving backwards, even when an
                // older batch is settled late.
                await ExecuteAsync(connection, """
                    UPDATE sync_gate
                       SET last_known_server_seq = MAX(last_known_server_seq, @serverSeq),
                           safe_seq_seen = MAX(safe_seq_seen, @safeSeq), updated_at_utc = @now
                     WHERE id = 1;
                    """, ct, ("@serverSeq", response.ServerSeq), ("@safeSeq", response.SafeSeq), ("@now", now)).ConfigureAwait(false);
                // The batch is recorded with HTTP 200. It is marked Success only when nothing was
                // rejected (conflict or quarantine); otherwise it is PartialSuccess.
                return await ExecuteAsync(connection, FinishBatchSql, ct,
                    ("@id", GuidBigEndian.ToBytes(batchId)), ("@now", now), ("@accepted", (long)accepted),
                    ("@rejected", (long)rejected), ("@status", 200L), ("@result", rejected == 0 ? "Success" : "PartialSuccess"),
                    ("@error", string.Empty)).ConfigureAwait(false);
            },
            cancellationToken).ConfigureAwait(false);

        // Publishing runs outside the write-gate call, one network call per money row. Each call's
        // own result is not inspected here; LedgerFlagPublisher logs any failure.
        foreach ((OutboxRowSnapshot row, string code) in moneyFlags)
        {
            // The date is the UTC calendar day of the event's occurred time, because
            // FromUnixTimeMilliseconds yields a zero offset.
            await _ledgerFlags.PublishAsync(new LedgerFlagRequest(
                _credentials.Current.DeviceWireId, LedgerFlagWire.QuarantinedMoneyEvent, LedgerFlagWire.Critical,
                row.MessageId.ToString("D"), row.TxnId, row.EntityType, code, row.OccurredAtUtc,
                DateTimeOffset.FromUnixTimeMilliseconds(row.OccurredAtUtc).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                MoneyImpactOf(row.PayloadJson)), cancellationToken).ConfigureAwait(false);
        }

        return quarantines;
    }

    /// <summary>The payload's <c>total_amount</c> or <c>amount</c>, as the money a quarantined event stands for.</summary>
    private static long MoneyImpactOf(string payloadJson)
    {
        // Names are tried in the order total_amount, amount, line_total_amount, and the first
        // integer one found wins as its absolute value, so an amount of -2500 gives 2500. A
        // non-object root, non-integer values or invalid JSON all give 0.
        try
        {
            using var document = JsonDocument.Parse(payloadJson);
            foreach (string name in new[] { "total_amount", "amount", "line_total_amount" })
            {
                if (document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty(name, out JsonElement value)
                    && value.TryGetInt64(out long amount))
                {
                    return Math.Abs(amount);
                }
            }
        }
        catch (JsonException)
        {
        }

        return 0;
    }

    private Task SetStatusAsync(IEnumerable<long> sequences, string status, string error, CancellationToken cancellationToken)
    {
        long now = _clock.UnixMillisecondsUtc();
        // The sequences are materialised before the gated work runs, so they are enumerated
        // exactly once. The returned count is the number of rows asked for, not the number
        // updated.
        long[] list = sequences.ToArray();
        return _gate.ExecuteAsync(WriteIntent.On("outbox_messages"),
            async (connection, ct) =>
            {
                await SetStatusAsync(connection, list, status, error, now, ct).ConfigureAwait(false);
                return list.Length;
            },
            cancellationToken);
    }

    private static async Task SetStatusAsync(
        SqliteConnection connection, IEnumerable<long> sequences, string status, string error, long now, CancellationToken cancellationToken)
    {
        // One UPDATE is issued per row. Each error is cut to 160 characters, and every row gets
        // the same timestamp.
        foreach (long sequence in sequences)
        {
            await ExecuteAsync(connection,
                "UPDATE outbox_messages SET status = @status, last_error = @error, updated_at_utc = @now WHERE sequence = @sequence;",
                cancellationToken, ("@status", status), ("@error", Clamp(error)), ("@now", now), ("@sequence", sequence)).ConfigureAwait(false);
        }
    }

    private async Task<IReadOnlyList<OutboxRowSnapshot>> ReadRowsAsync(string sql, int? limit, CancellationToken cancellationToken)
    {
        await using SqliteConnection connection = _reads.OpenRead();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        // @limit is bound only when a limit is given, since ReadInFlightSql has no such parameter.
        if (limit is { } rows)
        {
            command.Parameters.AddWithValue("@limit", rows);
        }

        var list = new List<OutboxRowSnapshot>();
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Guid columns are read from big-endian blobs. A NULL batch id becomes null and a NULL
            // actor becomes Guid.Empty. depends_on holds a JSON string array, and a JSON null
            // yields an empty array.
            list.Add(new OutboxRowSnapshot(
                Sequence: reader.GetInt64(0),
                MessageId: GuidBigEndian.FromBytes((byte[])reader[1]),
                TxnId: reader.GetString(2),
                ChainDeviceId: GuidBigEndian.FromBytes((byte[])reader[3]),
                DeviceSeq: reader.GetInt64(4),
                IdempotencyKey: reader.GetString(5),
                Hlc: reader.GetString(6),
                OccurredAtUtc: reader.GetInt64(7),
                EntityType: reader.GetString(8),
                EntityId: GuidBigEndian.FromBytes((byte[])reader[9]),
                Operation: reader.GetString(10),
                LedgerClass: reader.GetString(11),
                SchemaVersion: reader.GetInt32(12),
                RowHash: reader.GetString(13),
                PrevHash: reader.GetString(14),
                PayloadJson: reader.GetString(15),
                DependsOn: JsonSerializer.Deserialize<string[]>(reader.GetString(16)) ?? [],
                PartNo: reader.GetInt32(17),
                PartCount: reader.GetInt32(18),
                BatchId: reader.IsDBNull(19) ? null : GuidBigEndian.FromBytes((byte[])reader[19]),
                AttemptCount: reader.GetInt32(20),
                DbInstanceId: GuidBigEndian.FromBytes((byte[])reader[21]),
                ActorUserId: reader.IsDBNull(22) ? Guid.Empty : GuidBigEndian.FromBytes((byte[])reader[22]),
                RowHashVer: reader.GetInt32(23)));
        }

        return list;
    }

    private static async Task<int> ExecuteAsync(
        SqliteConnection connection, string sql, CancellationToken cancellationToken, params (string Name, object Value)[] parameters)
    {
        // Commands are created through WriteGate.CreateCommand on the connection the write gate
        // supplies, as LedgerFlagPublisher also does.
        await using SqliteCommand command = WriteGate.CreateCommand(connection);
        command.CommandText = sql;
        foreach ((string name, object value) in parameters)
        {
            // Values are bound as parameters, never spliced into the SQL text.
            command.Parameters.Add(new SqliteParameter(name, value));
        }

        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps at most the first 160 UTF-16 code units, so a 200-character error keeps its first 160.
    /// </summary>
    private static string Clamp(string text) => text.Length <= 160 ? text : text[..160];
}
