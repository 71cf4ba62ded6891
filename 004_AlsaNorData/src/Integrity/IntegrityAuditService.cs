/*
 * Compares the cached stock quantity on each batch and the cached balance on each customer against
 * sums recomputed from their ledgers, logs each run as a row in integrity_checks, and can rewrite
 * the caches. Each audit reads first on a separate read connection, then does all of its writes
 * inside one callback passed to the write gate. Ids, timestamps and the JSON detail are prepared
 * before the gate is entered. Inside the callback the check row is inserted with a null finish
 * time and then updated with finish time and duration, so OpenIntegrityCheckAsync must run before
 * CloseIntegrityCheckAsync on the same connection.
 */
using System.Text;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Time;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sync;

namespace AlsaNor.Data.Integrity;

/// <summary>
/// Proves the cached balances agree with the ledgers, and repairs them when they do not.
/// </summary>
public sealed class IntegrityAuditService
{
    /// <summary>
    /// These strings become check_type in integrity_checks: one per audit kind, with
    /// StartupCheckType written by RunStartupChecksAsync.
    /// </summary>
    public const string BatchCheckType = "BatchBalanceRebuild";
    public const string CustomerCheckType = "CustomerBalanceRebuild";
    public const string StartupCheckType = "QuickCheck";

    /// <summary>
    /// Shared by RunStartupChecksAsync, which runs it only when gatherStatistics is true, and by
    /// OptimizeOnShutdownAsync.
    /// </summary>
    internal const string OptimizeSql = "PRAGMA optimize;";

    // Reads run on their own connection so the audit never stalls the single write lane.
    private const string DriftSql =
        """
        SELECT b.id,
               b.qty_on_hand_base,
               COALESCE((SELECT SUM(m.qty_delta) FROM stock_movements m WHERE m.item_batch_id = b.id), 0)
          FROM item_batches b
         WHERE b.is_deleted = 0;
        """;

    /// <summary>
    /// Rewrites every non-deleted batch, not only the drifted ones, repeating the ledger sum for
    /// the flag. Movements of +10 and -12 give qty_on_hand_base -2 and is_negative 1; a batch with
    /// no movements gets 0 and 0.
    /// </summary>
    private const string RebuildSql =
        """
        UPDATE item_batches
           SET qty_on_hand_base = COALESCE(
                   (SELECT SUM(m.qty_delta) FROM stock_movements m WHERE m.item_batch_id = item_batches.id), 0),
               is_negative = CASE WHEN COALESCE(
                   (SELECT SUM(m.qty_delta) FROM stock_movements m WHERE m.item_batch_id = item_batches.id), 0) < 0
                   THEN 1 ELSE 0 END,
               balance_recomputed_at_utc = @now
         WHERE is_deleted = 0;
        """;

    // balance = credit invoices − payments. Voided sales are left out of the sum.
    private const string CustomerDriftSql =
        """
        SELECT c.id,
               c.balance_amount,
               COALESCE((SELECT SUM(s.credit_amount) FROM sales s
                          WHERE s.customer_id = c.id AND s.status <> 'Voided'), 0)
             - COALESCE((SELECT SUM(p.amount) FROM customer_payments p
                          WHERE p.customer_id = c.id), 0)
          FROM customers c
         WHERE c.is_deleted = 0;
        """;

    /// <summary>
    /// Unlike the batch rebuild, this also increments row_version on every non-deleted customer.
    /// Credit sales of 500 and 200, a voided sale of 300 and payments of 400 give 500 + 200 - 400 =
    /// 300.
    /// </summary>
    private const string CustomerRebuildSql =
        """
        UPDATE customers
           SET balance_amount = COALESCE((SELECT SUM(s.credit_amount) FROM sales s
                                           WHERE s.customer_id = customers.id AND s.status <> 'Voided'), 0)
                              - COALESCE((SELECT SUM(p.amount) FROM customer_payments p
                                           WHERE p.customer_id = customers.id), 0),
               balance_recomputed_at_utc = @now,
               row_version = row_version + 1
         WHERE is_deleted = 0;
        """;

    /// <summary>
    /// The gate serialises writes through its callback, the connection source supplies the read
    /// connection, and the clock supplies the stored UTC millisecond timestamps.
    /// </summary>
    private readonly IMainDbWriteGate _gate;
    private readonly IMainDbConnectionSource _connections;
    private readonly IClock _clock;

    public IntegrityAuditService(IMainDbWriteGate gate, IMainDbConnectionSource connections, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(clock);

        _gate = gate;
        _connections = connections;
        _clock = clock;
    }

    /// <summary>Ledger versus cache, with the rebuild applied when <paramref name="autoCorrect"/>.</summary>
    /// <param name="triggerReason">Why the audit ran.</param>
    public async Task<IntegrityAuditResult> AuditAsync(string triggerReason, bool autoCorrect, CancellationToken cancellationToken = default)
    {
        // A blank reason is rejected before any reading or writing, since it is stored as
        // trigger_reason.
        ArgumentException.ThrowIfNullOrWhiteSpace(triggerReason);

        // The clock gives the stored start time; the stopwatch measures duration across the read
        // phase, any wait for the gate, and the writes.
        var startedAt = _clock.UnixMillisecondsUtc();
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        var discrepancies = new List<BatchDrift>();
        var negatives = new List<Guid>();
        var rowsChecked = 0;

        await using var read = _connections.OpenRead();
        await using (var command = read.CreateCommand())
        {
            command.CommandText = DriftSql;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Counts every non-deleted batch read, whether or not it drifted, and is stored as
                // rows_checked.
                rowsChecked++;

                // Ids are stored as blobs in big-endian byte order, so they are converted rather
                // than read with GetGuid.
                var batchId = GuidBigEndian.FromBytes((byte[])reader[0]);
                var cached = reader.GetInt64(1);
                var computed = reader.GetInt64(2);

                if (cached != computed)
                {
                    discrepancies.Add(new BatchDrift(batchId, cached, computed));
                }

                // Tested on the ledger sum, not the cached value, and independently of drift, so
                // one batch can appear in both lists.
                if (computed < 0)
                {
                    negatives.Add(batchId);
                }
            }
        }

        // With no drift this is false even when autoCorrect is set, so the check row is recorded
        // as Ok with auto_corrected 0.
        var willCorrect = autoCorrect && discrepancies.Count > 0;
        // Taken before the gate; used as created_at_utc for alerts and as
        // balance_recomputed_at_utc for the rebuild.
        var finishedAt = _clock.UnixMillisecondsUtc();

        // Two drifted batches give "[{...},{...}]"; none gives "[]", which is still written as the
        // detail.
        var detail = JsonArray(discrepancies, d => new CanonicalJsonBuilder()
            .AddId("batch_id", d.ItemBatchId)
            .Add("cached", d.CachedQty)
            .Add("computed", d.ComputedQty)
            .Build());

        var checkId = Ids.NewId();
        // Alert ids are made outside the callback and paired with negatives by index, so
        // alertIds[i] belongs to negatives[i].
        var alertIds = new Guid[negatives.Count];
        for (var i = 0; i < alertIds.Length; i++)
        {
            alertIds[i] = Ids.NewId();
        }

        // Assigned inside the callback and read after the gate returns, so the result carries the
        // value measured just before the check row is closed.
        long durationMs = 0;

        // The intent names every table the callback writes: the check log, alerts for negative
        // batches, and the batch rebuild.
        await _gate.ExecuteAsync<bool>(
            WriteIntent.On("integrity_checks", "alerts", "item_batches"),
            async (connection, ct) =>
            {
                await OpenIntegrityCheckAsync(connection, checkId, BatchCheckType, startedAt, triggerReason,
                    rowsChecked, discrepancies.Count, detail, willCorrect, ct).ConfigureAwait(false);

                // Alerts are raised for every negative batch whether or not autoCorrect is set.
                for (var i = 0; i < negatives.Count; i++)
                {
                    await RaiseNegativeStockAlertAsync(connection, alertIds[i], negatives[i], finishedAt, ct).ConfigureAwait(false);
                }

                if (willCorrect)
                {
                    await using var rebuild = WriteGate.CreateCommand(connection);
                    rebuild.CommandText = RebuildSql;
                    rebuild.Parameters.Add(new SqliteParameter("@now", finishedAt));
                    await rebuild.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                // Captured once so the stored duration and the returned duration match.
                durationMs = stopwatch.ElapsedMilliseconds;
                await CloseIntegrityCheckAsync(connection, checkId, _clock.UnixMillisecondsUtc(), durationMs, ct).ConfigureAwait(false);

                return true;
            },
            cancellationToken).ConfigureAwait(false);

        // The drift list describes balances as read before any rebuild, not after it.
        return new IntegrityAuditResult(rowsChecked, discrepancies, negatives, willCorrect, durationMs);
    }

    /// <summary>Ledger versus cached balance, per customer.</summary>
    public async Task<IReadOnlyList<CustomerBalanceDrift>> AuditCustomerBalancesAsync(
        string triggerReason, bool autoCorrect, CancellationToken cancellationToken = default)
    {
        // Same flow as AuditAsync without negative-balance alerts, so only the check log and
        // customers are written.
        ArgumentException.ThrowIfNullOrWhiteSpace(triggerReason);

        var startedAt = _clock.UnixMillisecondsUtc();
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        var discrepancies = new List<CustomerBalanceDrift>();
        var rowsChecked = 0;

        await using var read = _connections.OpenRead();
        await using (var command = read.CreateCommand())
        {
            command.CommandText = CustomerDriftSql;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                rowsChecked++;

                var customerId = GuidBigEndian.FromBytes((byte[])reader[0]);
                var cached = reader.GetInt64(1);
                // Cached and computed values are compared as exact 64-bit integers.
                var computed = reader.GetInt64(2);

                if (cached != computed)
                {
                    discrepancies.Add(new CustomerBalanceDrift(customerId, cached, computed));
                }
            }
        }

        // No drift means no rebuild and an Ok result even when autoCorrect is requested.
        var willCorrect = autoCorrect && discrepancies.Count > 0;
        var finishedAt = _clock.UnixMillisecondsUtc();

        var detail = JsonArray(discrepancies, d => new CanonicalJsonBuilder()
            .AddId("customer_id", d.CustomerId)
            .Add("cached", d.CachedMinor)
            .Add("computed", d.ComputedMinor)
            .Build());

        var checkId = Ids.NewId();

        await _gate.ExecuteAsync<bool>(
            WriteIntent.On("integrity_checks", "customers"),
            async (connection, ct) =>
            {
                await OpenIntegrityCheckAsync(connection, checkId, CustomerCheckType, startedAt, triggerReason,
                    rowsChecked, discrepancies.Count, detail, willCorrect, ct).ConfigureAwait(false);

                if (willCorrect)
                {
                    await using var rebuild = WriteGate.CreateCommand(connection);
                    rebuild.CommandText = CustomerRebuildSql;
                    rebuild.Parameters.Add(new SqliteParameter("@now", finishedAt));
                    await rebuild.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                // Elapsed time is read here directly rather than kept in a local, since only the
                // check row needs it.
                await CloseIntegrityCheckAsync(connection, checkId, _clock.UnixMillisecondsUtc(), stopwatch.ElapsedMilliseconds, ct).ConfigureAwait(false);
                return true;
            },
            cancellationToken).ConfigureAwait(false);

        // Only the drift list is returned; rows checked and duration are left in the check row.
        return discrepancies;
    }

    /// <summary>Unconditional batch rebuild — always safe.</summary>
    public Task<int> RebuildAllBalancesAsync(CancellationToken cancellationToken = default)
    {
        // No check row is written; the returned count is the number of batches the UPDATE touched,
        // that is all non-deleted ones.
        var now = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(
            WriteIntent.On("item_batches"),
            async (connection, ct) =>
            {
                await using var rebuild = WriteGate.CreateCommand(connection);
                rebuild.CommandText = RebuildSql;
                rebuild.Parameters.Add(new SqliteParameter("@now", now));
                return await rebuild.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            },
            cancellationToken);
    }

    /// <summary>The startup check — statistics, incremental optimisation, and a quick structural check.</summary>
    public async Task RunStartupChecksAsync(bool gatherStatistics = true, CancellationToken cancellationToken = default)
    {
        var startedAt = _clock.UnixMillisecondsUtc();
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var checkId = Ids.NewId();

        await _gate.ExecuteAsync<bool>(
            WriteIntent.On("integrity_checks"),
            async (connection, ct) =>
            {
                if (gatherStatistics)
                {
                    await ExecuteAsync(connection, "ANALYZE;", ct).ConfigureAwait(false);
                    await ExecuteAsync(connection, OptimizeSql, ct).ConfigureAwait(false);
                }

                var problems = new List<string>();

                await using var check = WriteGate.CreateCommand(connection);
                check.CommandText = "PRAGMA quick_check;";

                await using (var reader = await check.ExecuteReaderAsync(ct).ConfigureAwait(false))
                {
                    while (await reader.ReadAsync(ct).ConfigureAwait(false))
                    {
                        var row = reader.GetString(0);
                        // Any row other than exactly "ok", compared ordinally, is kept as a
                        // problem.
                        if (!string.Equals(row, "ok", StringComparison.Ordinal))
                        {
                            problems.Add(row);
                        }
                    }
                }

                // Problems count as discrepancies and auto-correction is never claimed, so the
                // result is Ok when none are found and Failed otherwise.
                await OpenIntegrityCheckAsync(connection, checkId, StartupCheckType, startedAt, "Startup",
                    rowsChecked: 0, problems.Count,
                    JsonArray(problems, p => new CanonicalJsonBuilder().Add("problem", p).Build()),
                    false, ct).ConfigureAwait(false);

                await CloseIntegrityCheckAsync(connection, checkId, _clock.UnixMillisecondsUtc(), stopwatch.ElapsedMilliseconds, ct).ConfigureAwait(false);

                return true;
            },
            cancellationToken).ConfigureAwait(false);
    }

    public Task OptimizeOnShutdownAsync(CancellationToken cancellationToken = default) =>
        _gate.ExecuteAsync<bool>(
            WriteIntent.NoTables,
            async (connection, ct) =>
            {
                await ExecuteAsync(connection, OptimizeSql, ct).ConfigureAwait(false);
                return true;
            },
            cancellationToken);

    // INSERT OR IGNORE, so a repeated audit cannot stack a pile of identical alerts.
    private static async Task RaiseNegativeStockAlertAsync(
        SqliteConnection connection, Guid alertId, Guid batchId, long nowUtcMs, CancellationToken cancellationToken)
    {
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText =
            """
            INSERT OR IGNORE INTO alerts
                (id, branch_id, alert_type, severity, entity_type, entity_id,
                 title_ar, body_ar, created_at_utc)
            SELECT @id, b.branch_id, 'NegativeStock', 'Critical', 'ItemBatch', b.id,
                   'كمية سالبة في المخزون',
                   'كمية الصنف أصبحت سالبة بعد إعادة الاشتقاق — يلزم جرد.',
                   @now
              FROM item_batches b
             WHERE b.id = @batchId;
            """;
        command.Parameters.Add(Blob("@id", alertId));
        command.Parameters.Add(Blob("@batchId", batchId));
        command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Inserts the check row with finished_at_utc NULL and duration_ms 0; CloseIntegrityCheckAsync
    /// fills both later in the same callback.
    /// </summary>
    private static async Task OpenIntegrityCheckAsync(
        SqliteConnection connection, Guid checkId, string checkType, long startedAt, string triggerReason,
        int rowsChecked, int discrepanciesFound, string detail, bool willCorrect, CancellationToken cancellationToken)
    {
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText =
            """
            INSERT INTO integrity_checks
                (id, check_type, started_at_utc, finished_at_utc, trigger_reason, rows_checked,
                 discrepancies_found, discrepancy_detail, auto_corrected, result, duration_ms)
            VALUES
                (@id, @type, @started, NULL, @reason, @rows,
                 @found, @detail, @corrected, @result, 0);
            """;
        command.Parameters.Add(Blob("@id", checkId));
        command.Parameters.Add(new SqliteParameter("@type", checkType));
        command.Parameters.Add(new SqliteParameter("@started", startedAt));
        command.Parameters.Add(new SqliteParameter("@reason", triggerReason));
        command.Parameters.Add(new SqliteParameter("@rows", rowsChecked));
        command.Parameters.Add(new SqliteParameter("@found", discrepanciesFound));
        command.Parameters.Add(new SqliteParameter("@detail", detail));
        command.Parameters.Add(new SqliteParameter("@corrected", willCorrect ? 1 : 0));
        // Zero discrepancies give Ok; three with willCorrect give Corrected; three without give
        // Failed.
        command.Parameters.Add(new SqliteParameter("@result", discrepanciesFound == 0 ? "Ok" : willCorrect ? "Corrected" : "Failed"));

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Matches the row by id, so it must receive the checkId that was passed to
    /// OpenIntegrityCheckAsync.
    /// </summary>
    private static async Task CloseIntegrityCheckAsync(
        SqliteConnection connection, Guid checkId, long finishedAt, long durationMs, CancellationToken cancellationToken)
    {
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText =
            """
            UPDATE integrity_checks
               SET finished_at_utc = @finished,
                   duration_ms     = @duration
             WHERE id = @id;
            """;
        command.Parameters.Add(Blob("@id", checkId));
        command.Parameters.Add(new SqliteParameter("@finished", finishedAt));
        command.Parameters.Add(new SqliteParameter("@duration", durationMs));

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Joins each element's JSON text with commas inside brackets, relying on toObject to return a
    /// complete JSON object.
    /// </summary>
    private static string JsonArray<T>(IReadOnlyList<T> rows, Func<T, string> toObject)
    {
        var builder = new StringBuilder("[");
        for (var i = 0; i < rows.Count; i++)
        {
            if (i > 0)
            {
                builder.Append(',');
            }

            builder.Append(toObject(rows[i]));
        }

        return builder.Append(']').ToString();
    }

    private static async Task ExecuteAsync(SqliteConnection connection, string sql, CancellationToken cancellationToken)
    {
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Id parameters are bound as blobs in the same big-endian layout the readers decode with
    /// GuidBigEndian.FromBytes.
    /// </summary>
    private static SqliteParameter Blob(string name, Guid id) =>
        new(name, SqliteType.Blob) { Value = GuidBigEndian.ToBytes(id) };
}
