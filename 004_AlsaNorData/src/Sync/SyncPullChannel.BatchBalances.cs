/*
 * Rebuilds the cached on-hand quantity of each batch touched by an applied pull page by re-summing
 * its stock_movements. For each batch left below zero, it records the batch in the page result,
 * raises a NegativeStock alert if no undismissed one exists, and writes an integrity_checks row.
 * Two scalar helpers run single-value queries on commands created by WriteGate, and the balance
 * read-back goes through ScalarLongAsync. All statements share the caller's connection and run in
 * order for each batch.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;

namespace AlsaNor.Data.Sync;

public sealed partial class SyncPullChannel : ISyncPullChannel
{
    /// <summary>
    /// After applying movements from pull: recompute the rebuildable balance cache for every
    /// affected batch, and for each batch that ends up negative raise an idempotent system alert
    /// and append an integrity_checks audit row.
    /// </summary>
    private static async Task RebuildBatchBalancesAsync(
        SqliteConnection connection,
        PageApplication result,
        long now,
        CancellationToken cancellationToken)
    {
        foreach (var batchId in result.TouchedBatches)
        {
            var batch = GuidBigEndian.ToBytes(batchId);
            // Both SET expressions repeat the same sum, and COALESCE maps a batch with no
            // movements to 0, which is not negative. For example, deltas +5 and -7 store -2 with
            // is_negative 1. If no item_batches row has this id, nothing is updated.
            await ExecuteAsync(
                connection,
                """
UPDATE item_batches
   SET qty_on_hand_base = COALESCE(
           (SELECT SUM(qty_delta) FROM stock_movements WHERE item_batch_id = @batch), 0),
       is_negative = CASE WHEN COALESCE(
           (SELECT SUM(qty_delta) FROM stock_movements WHERE item_batch_id = @batch), 0) < 0
           THEN 1 ELSE 0 END,
       balance_recomputed_at_utc = @now
 WHERE id = @batch;
""",
                cancellationToken,
                ("@batch", batch),
                ("@now", now)).ConfigureAwait(false);

            // Reads back the stored value. A missing batch row returns no scalar, which becomes 0
            // and is skipped below.
            var computed = await ScalarLongAsync(
                connection,
                "SELECT qty_on_hand_base FROM item_batches WHERE id = @batch;",
                cancellationToken,
                ("@batch", batch)).ConfigureAwait(false);
            // A balance of exactly zero counts as healthy and gets no alert or audit row.
            if (computed >= 0)
            {
                continue;
            }

            result.NegativeBatches.Add(batchId);
            // NOT EXISTS allows only one open NegativeStock alert per batch across repeated pulls,
            // and a new one can be raised after dismissal. The branch comes from the device row
            // flagged as this device.
            await ExecuteAsync(
                connection,
                """
INSERT INTO alerts (id, branch_id, alert_type, severity, entity_type, entity_id,
                    title_ar, body_ar, created_at_utc)
SELECT @id, (SELECT branch_id FROM devices WHERE is_this_device = 1),
       'NegativeStock', 'Warning', 'item_batches', @batch,
       'رصيد سالب بعد المزامنة',
       'باعت نسخة الويب آخر كمية من هذه الدفعة بينما بِيعت هنا أيضًا.', @now
 WHERE NOT EXISTS (
           SELECT 1 FROM alerts
            WHERE alert_type = 'NegativeStock'
              AND entity_id = @batch
              AND dismissed_at_utc IS NULL);
""",
                cancellationToken,
                ("@id", GuidBigEndian.ToBytes(Ids.NewId())),
                ("@batch", batch),
                ("@now", now)).ConfigureAwait(false);

            // Unlike the alert, this audit row is written on every pass that finds the batch
            // negative. The detail JSON uses invariant formatting, for example
            // [{"batchId":"…","computed":-2}].
            await ExecuteAsync(
                connection,
                """
INSERT INTO integrity_checks
    (id, check_type, started_at_utc, finished_at_utc, trigger_reason, rows_checked,
     discrepancies_found, discrepancy_detail, auto_corrected, result, duration_ms)
VALUES
    (@id, 'BatchBalanceRebuild', @now, @now, 'AfterPull', 1,
     1, @detail, 1, 'Corrected', 0);
""",
                cancellationToken,
                ("@id", GuidBigEndian.ToBytes(Ids.NewId())),
                ("@now", now),
                ("@detail", string.Create(
                    CultureInfo.InvariantCulture,
                    $"[{{\"batchId\":\"{batchId:D}\",\"computed\":{computed}}}]"))).ConfigureAwait(false);
        }
    }

    private static async Task<long?> ScalarNullableLongAsync(
        SqliteConnection connection,
        string sql,
        CancellationToken cancellationToken,
        params (string Name, object? Value)[] parameters)
    {
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.Add(new SqliteParameter(name, value));
        }

        var scalar = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // SQLite integers arrive as long, so no row or a NULL column yields null.
        return scalar is long number ? number : null;
    }

    private static async Task<long> ScalarLongAsync(
        SqliteConnection connection,
        string sql,
        CancellationToken cancellationToken,
        params (string Name, object? Value)[] parameters)
    {
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.Add(new SqliteParameter(name, value));
        }

        var scalar = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // Collapses no row and NULL to 0, so callers cannot tell them apart from a real zero.
        return scalar is long number ? number : 0L;
    }

    /// <summary>
    /// Reason codes for quarantining pull payloads that are incomplete or not JSON.
    /// </summary>
    private static class PullQuarantineCodes
    {
        public const string Incomplete = "pull_payload_incomplete";

        public const string NotJson = "pull_payload_not_json";
    }
}
