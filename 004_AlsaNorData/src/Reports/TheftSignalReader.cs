/*
 * Builds a per-cashier theft-suspicion board for the current branch over an inclusive
 * business-date range. One read connection serves every query in order: it resolves the branch,
 * loads the roster of active, non-deleted users, then runs a single union query whose seven
 * numbered arms each group one kind of event by user. The arm numbers map to signals, and their
 * tallies are nested by user and then by signal. Each roster user, plus any user with signals who
 * is not on the roster, gets one row listing all policy signals, with zeros where nothing was
 * counted. TheftSignalPolicy scores and levels each row, and the rows are sorted before the report
 * is returned.
 */
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;

namespace AlsaNor.Data.Reports;

/// <summary>The radar's counted rows come from <b>one</b> round trip: every signal's per-user
/// tallies are unioned together (each branch re-stamps <c>arm</c> as a literal, the aggregates as
/// <c>COUNT(*)/SUM/SUM(CASE..)</c> - never an <c>AVG</c>), then every cashier on the roster is
/// scored against that map - a clean cashier is shown with score <c>0</c>, not absent, because the
/// report must display the absence of suspicion as well as its presence. <b>Read-only.</b></summary>
public sealed class TheftSignalReader
{
    /// <summary>The theft-shaped events on the chain, one row per (signal x cashier) pair.</summary>
    internal const string SignalsSql = """
SELECT 0 AS signal_ord,
       cs.opened_by_user_id AS user_id,
       COUNT(*) AS occurrences,
       0 AS aggravated,
       COALESCE(SUM(cs.variance_amount), 0) AS value_milli
  FROM cash_sessions cs
 WHERE cs.branch_id = @branch
   AND cs.business_date BETWEEN @from AND @to
   AND cs.status IN ('Closed','ForceClosed')
   AND cs.variance_amount IS NOT NULL
   AND ABS(cs.variance_amount) > @cashTolerance
 GROUP BY cs.opened_by_user_id
UNION ALL
SELECT 1,
       scl.counted_by_user_id,
       COUNT(*),
       0,
       COALESCE(SUM(scl.variance_value_amount), 0)
  FROM stock_count_sessions scs
  JOIN stock_count_lines scl ON scl.stock_count_session_id = scs.id
 WHERE scs.branch_id = @branch
   AND scs.business_date BETWEEN @from AND @to
   AND scs.status = 'Posted'
   AND scl.counted_by_user_id IS NOT NULL
   AND scl.variance_qty_base < 0
   AND scl.variance_value_amount <= -@shortageFloor
 GROUP BY scl.counted_by_user_id
UNION ALL
SELECT 2,
       sr.app_user_id,
       COUNT(*),
       0,
       COALESCE(SUM(sr.total_refund_amount), 0)
  FROM sale_returns sr
 WHERE sr.branch_id = @branch
   AND sr.business_date BETWEEN @from AND @to
   AND sr.status = 'Completed'
   AND sr.refund_method = 'Cash'
 GROUP BY sr.app_user_id
UNION ALL
SELECT 3,
       sm.app_user_id,
       COUNT(*),
       SUM(CASE WHEN sm.movement_type = 'DamageOut' THEN 1 ELSE 0 END),
       COALESCE(SUM(sm.qty_delta * sm.unit_cost), 0)
  FROM stock_movements sm
 WHERE sm.branch_id = @branch
   AND sm.business_date BETWEEN @from AND @to
   AND sm.movement_type IN ('DamageOut','ExpiryOut')
   AND sm.source_doc_type = 'Adjustment'
 GROUP BY sm.app_user_id
UNION ALL
SELECT 4,
       s.app_user_id,
       COUNT(*),
       0,
       COALESCE(SUM(s.line_discount_amount + s.invoice_discount_amount), 0)
  FROM sales s
 WHERE s.branch_id = @branch
   AND s.business_date BETWEEN @from AND @to
   AND s.status NOT IN ('Parked','Voided')
   AND s.subtotal_amount > 0
   AND (s.line_discount_amount + s.invoice_discount_amount) * 10000
       >= s.subtotal_amount * @discountBp
 GROUP BY s.app_user_id
UNION ALL
SELECT 5,
       e.app_user_id,
       COUNT(*),
       0,
       COALESCE(SUM(e.amount), 0)
  FROM expenses e
 WHERE e.branch_id = @branch
   AND e.business_date BETWEEN @from AND @to
   AND e.reverses_expense_id IS NULL
   AND NOT EXISTS (SELECT 1 FROM expenses r WHERE r.reverses_expense_id = e.id)
 GROUP BY e.app_user_id
UNION ALL
SELECT 6,
       a.app_user_id,
       COUNT(*),
       0,
       COALESCE(SUM(COALESCE(a.amount_impact, 0)), 0)
  FROM audit_log a
  JOIN devices d ON d.id = a.device_id
 WHERE d.branch_id = @branch
   AND a.business_date BETWEEN @from AND @to
   AND a.action = 'PriceChanged'
   AND a.app_user_id IS NOT NULL
 GROUP BY a.app_user_id;
""";

    /// <summary>Every live cashier on the chain - the spine a clean cashier is scored against.</summary>
    internal const string RosterSql = """
SELECT u.id, u.display_name
  FROM app_users u
 WHERE u.is_deleted = 0
   AND u.is_active = 1;
""";

    /// <summary>
    /// The connection source is the only state held, so each ReadAsync call opens and disposes its
    /// own connection.
    /// </summary>
    private readonly IMainDbConnectionSource _connections;

    /// <summary>Builds the reader over the cashier's own database connections.</summary>
    public TheftSignalReader(IMainDbConnectionSource connections)
    {
        // A null source fails here at construction rather than later, on the first read.
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    /// <summary>Reads the theft radar board (one counted row per roster cashier). All arguments are
    /// required; the row order is descending score, then display name, then user id.</summary>
    /// <exception cref="InvalidOperationException">A signal arm's ordinal is unknown to this reader
    /// (read-path guard - a new arm added to <see cref="SignalsSql"/> without being named here).</exception>
    public async Task<TheftWatchReport> ReadAsync(string fromBusinessDate, string toBusinessDate, CancellationToken cancellationToken = default)
    {
        // Both dates are checked before any connection is opened, so a bad argument costs no
        // database work.
        ReportDates.Require(fromBusinessDate, nameof(fromBusinessDate));
        ReportDates.Require(toBusinessDate, nameof(toBusinessDate));

        // All later queries reuse this one connection, and `await using` disposes it when the
        // method exits, including when it throws.
        await using SqliteConnection connection = _connections.OpenRead();
        // The branch id comes from the database itself and filters every signal arm, but the
        // roster query has no branch filter.
        Guid branchId = await SaleContextReader.ReadThisBranchAsync(connection, cancellationToken).ConfigureAwait(false);
        // The roster must be loaded before signals so that clean users already have entries to
        // fall back on.
        Dictionary<Guid, string> roster = await ReadRosterAsync(connection, cancellationToken).ConfigureAwait(false);
        Dictionary<Guid, Dictionary<TheftSignal, TheftSignalTally>> counted =
            await ReadSignalsAsync(connection, branchId, fromBusinessDate, toBusinessDate, cancellationToken).ConfigureAwait(false);

        // An off-roster cashier with signals still surfaces -
        // only a roster cashier is GUARANTEED a clean row.
        foreach (Guid userId in counted.Keys)
        {
            // A user with counted signals but not on the roster, for example an inactive or
            // deleted one, is added with a looked-up name so their signals are not dropped.
            if (!roster.ContainsKey(userId))
            {
                // Mutating `roster` inside this loop is allowed because the loop enumerates
                // `counted.Keys`, not the roster.
                roster[userId] = await ReadDisplayNameAsync(connection, userId, cancellationToken).ConfigureAwait(false);
            }
        }

        var rows = new List<StaffSuspicionRow>(roster.Count);
        foreach ((Guid userId, string displayName) in roster)
        {
            // `found` stays null for a user with no signals, and AppendTallies turns that into
            // all-zero tallies.
            counted.TryGetValue(userId, out Dictionary<TheftSignal, TheftSignalTally>? found);

            // Measured signals are appended before unmeasured ones, so every row lists its tallies
            // in the same fixed order as the report's signal lists.
            var signals = new List<TheftSignalTally>(TheftSignalPolicy.Measured.Length + TheftSignalPolicy.Unmeasured.Length);
            AppendTallies(signals, TheftSignalPolicy.Measured, found);
            AppendTallies(signals, TheftSignalPolicy.Unmeasured, found);

            // The score is computed over the full list, including zero tallies, so a clean user
            // scores whatever the policy gives all zeros.
            int score = TheftSignalPolicy.ScoreOf(signals);
            rows.Add(new StaffSuspicionRow(userId, displayName, signals, score, TheftSignalPolicy.LevelOf(score)));
        }

        // Ordering is highest score first, then ordinal name, then user id. Scores 4 and 0 put the
        // 4 first, and at equal scores "Ali" sorts before "ali" because ordinal comparison ranks
        // uppercase first.
        rows.Sort((left, right) =>
        {
            int byScore = right.Score.CompareTo(left.Score);
            if (byScore != 0)
            {
                return byScore;
            }

            int byName = string.CompareOrdinal(left.DisplayName, right.DisplayName);
            // The Guid tiebreak makes the order deterministic even when two users share a display
            // name.
            return byName == 0 ? left.UserId.CompareTo(right.UserId) : byName;
        });

        return new TheftWatchReport(
            fromBusinessDate, toBusinessDate, rows,
            TheftSignalPolicy.Measured, TheftSignalPolicy.Unmeasured);
    }

    private static void AppendTallies(List<TheftSignalTally> into, System.Collections.Immutable.ImmutableArray<TheftSignal> signals, Dictionary<TheftSignal, TheftSignalTally>? found)
    {
        foreach (TheftSignal signal in signals)
        {
            // A signal missing from `found`, or a null `found`, yields a tally with zero
            // occurrences, zero aggravated and zero value rather than being omitted.
            into.Add(found is not null && found.TryGetValue(signal, out TheftSignalTally value)
                ? value
                : new TheftSignalTally(signal, 0, 0, 0));
        }
    }

    private static async Task<Dictionary<Guid, string>> ReadRosterAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        var roster = new Dictionary<Guid, string>();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = RosterSql;

        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // User ids are stored as byte blobs and decoded with GuidBigEndian. A repeated id
            // would simply overwrite the earlier name.
            roster[GuidBigEndian.FromBytes((byte[])reader[0])] = reader.GetString(1);
        }

        return roster;
    }

    private static async Task<string> ReadDisplayNameAsync(SqliteConnection connection, Guid userId, CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT display_name FROM app_users WHERE id = @id;";
        // The id is bound with the same big-endian byte encoding the tables use, so the lookup
        // matches the stored blob.
        command.Parameters.AddWithValue("@id", GuidBigEndian.ToBytes(userId));

        object? scalar = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // When no user row exists, or the name is NULL, the `as string` cast yields null, and the
        // name becomes the empty string.
        return scalar as string ?? string.Empty;
    }

    private static async Task<Dictionary<Guid, Dictionary<TheftSignal, TheftSignalTally>>> ReadSignalsAsync(
        SqliteConnection connection,
        Guid branchId,
        string fromBusinessDate,
        string toBusinessDate,
        CancellationToken cancellationToken)
    {
        // The result is keyed first by user and then by signal, and only users with at least one
        // matching event appear.
        var counted = new Dictionary<Guid, Dictionary<TheftSignal, TheftSignalTally>>();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = SignalsSql;
        command.Parameters.AddWithValue("@branch", GuidBigEndian.ToBytes(branchId));
        command.Parameters.AddWithValue("@from", fromBusinessDate);
        command.Parameters.AddWithValue("@to", toBusinessDate);
        // An arm-0 session counts only when the absolute value of its variance is strictly greater
        // than this tolerance.
        command.Parameters.AddWithValue("@cashTolerance", 1000000L);
        // An arm-1 line counts only when its variance value is at or below the negative of this
        // floor.
        command.Parameters.AddWithValue("@shortageFloor", 5000000L);
        // Arm 4 compares discount × 10000 against subtotal × 1500. A subtotal of 200 with a
        // discount of 30 gives 300000 ≥ 300000, so a 15% discount qualifies, while a discount of
        // 29 does not.
        command.Parameters.AddWithValue("@discountBp", 1500);

        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // An unrecognised ordinal throws from SignalOf, which aborts the whole read instead of
            // skipping that row.
            TheftSignal signal = SignalOf(reader.GetInt32(0));
            // Column 1 is the grouped user id, decoded the same way as the roster ids so both
            // dictionaries share keys.
            Guid userId = GuidBigEndian.FromBytes((byte[])reader[1]);
            if (!counted.TryGetValue(userId, out Dictionary<TheftSignal, TheftSignalTally>? bySignal))
            {
                bySignal = new Dictionary<TheftSignal, TheftSignalTally>();
                counted[userId] = bySignal;
            }

            // Each arm groups by user, so each (user, signal) pair arrives once. Column 3 can be
            // non-zero only in arm 3, where it counts DamageOut movements.
            bySignal[signal] = new TheftSignalTally(
                signal,
                reader.GetInt32(2),
                reader.GetInt32(3),
                reader.GetInt64(4));
        }

        return counted;
    }

    /// <summary>Arm ordinal -> <see cref="TheftSignal"/>; an unknown ordinal means a new arm was
    /// added to a branch without being named here - a read-path guard, not a silent skip.</summary>
    private static TheftSignal SignalOf(int ordinal) => ordinal switch
    {
        0 => TheftSignal.CashVariance,
        1 => TheftSignal.StocktakeShortage,
        2 => TheftSignal.SaleReturn,
        3 => TheftSignal.WriteOff,
        4 => TheftSignal.HighDiscount,
        5 => TheftSignal.PettyExpense,
        6 => TheftSignal.PriceChange,
        _ => throw new InvalidOperationException(
            "TheftSignalReader.SignalsSql produced an arm ordinal this reader does not know: " + ordinal),
    };
}
