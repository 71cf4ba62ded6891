/*
 * Builds a shift report for one cash session out of the main database. ReadAsync opens a read
 * connection and loads the session row joined to its opening user, returning null when nothing
 * matches. An Open session gets live totals summed from its ledger tables; any other status reuses
 * the totals stored on the row. Expected cash likewise comes from the stored value once frozen,
 * and otherwise from the opening float plus the session's cash movements. The static helpers take
 * the caller's connection and make their own command, so the day roll-up and other internal
 * callers can reuse them.
 */
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Reports;

/// <summary>
/// Reads the persisted shift ledger off the main database. An open session is totalled live by one
/// statement summing the cash session's <c>sales</c> / <c>sale_payments</c> / <c>sale_returns</c> /
/// <c>cash_movements</c> / <c>customer_payments</c>; a session that is no longer open reports the totals
/// stored on its <c>cash_sessions</c> row.
///
/// <para>Reads on <strong>its own</strong> <see cref="SqliteCommand"/> and opens a fresh
/// <see cref="IMainDbConnectionSource.OpenRead"/> connection for each report.</para>
/// </summary>
public sealed class ShiftTotalsReader
{
    // One statement per aggregate would be nine round-trips; folding them into one keeps the shift report a
    // single read.
    internal const string LedgerTotalsSql = """
        SELECT COALESCE((SELECT SUM(s.total_amount) FROM sales s
                  WHERE s.cash_session_id = @sessionId
                    AND s.status NOT IN ('Parked','Voided')), 0),
               COALESCE((SELECT SUM(p.amount) FROM sale_payments p
                  WHERE p.cash_session_id = @sessionId AND p.method = 'Cash'), 0),
               COALESCE((SELECT SUM(p.amount) FROM sale_payments p
                  WHERE p.cash_session_id = @sessionId AND p.method = 'Card'), 0),
               COALESCE((SELECT SUM(p.amount) FROM sale_payments p
                  WHERE p.cash_session_id = @sessionId AND p.method = 'Credit'), 0),
               COALESCE((SELECT SUM(r.total_refund_amount) FROM sale_returns r
                  WHERE r.cash_session_id = @sessionId AND r.status <> 'Voided'), 0),
               COALESCE((SELECT SUM(m.amount) FROM cash_movements m
                  WHERE m.cash_session_id = @sessionId AND m.movement_type = 'PayIn'), 0),
               COALESCE((SELECT SUM(m.amount) FROM cash_movements m
                  WHERE m.cash_session_id = @sessionId AND m.movement_type = 'PayOut'), 0),
               COALESCE((SELECT SUM(cp.amount) FROM customer_payments cp
                  WHERE cp.cash_session_id = @sessionId), 0),
               COALESCE((SELECT COUNT(*) FROM sales s
                  WHERE s.cash_session_id = @sessionId
                    AND s.status NOT IN ('Parked','Voided')), 0);
        """;

    // The day-roll-up sibling: the same nine aggregates scoped to a calendar date + branch — no
    // cash_session_id filter.
    internal const string DayLedgerTotalsSql = """
        SELECT COALESCE((SELECT SUM(s.total_amount) FROM sales s
                  WHERE s.branch_id = @branch AND s.business_date = @date
                    AND s.status NOT IN ('Parked','Voided')), 0),
               COALESCE((SELECT SUM(p.amount) FROM sales s
                  JOIN sale_payments p ON p.sale_id = s.id
                  WHERE s.branch_id = @branch AND s.business_date = @date
                    AND p.method = 'Cash'), 0),
               COALESCE((SELECT SUM(p.amount) FROM sales s
                  JOIN sale_payments p ON p.sale_id = s.id
                  WHERE s.branch_id = @branch AND s.business_date = @date
                    AND p.method = 'Card'), 0),
               COALESCE((SELECT SUM(p.amount) FROM sales s
                  JOIN sale_payments p ON p.sale_id = s.id
                  WHERE s.branch_id = @branch AND s.business_date = @date
                    AND p.method = 'Credit'), 0),
               COALESCE((SELECT SUM(r.total_refund_amount) FROM sale_returns r
                  WHERE r.branch_id = @branch AND r.business_date = @date
                    AND r.status <> 'Voided'), 0),
               COALESCE((SELECT SUM(m.amount) FROM cash_sessions cs
                  CROSS JOIN cash_movements m ON m.cash_session_id = cs.id
                  WHERE cs.branch_id = @branch AND cs.business_date = @date
                    AND m.movement_type = 'PayIn'), 0),
               COALESCE((SELECT SUM(m.amount) FROM cash_sessions cs
                  CROSS JOIN cash_movements m ON m.cash_session_id = cs.id
                  WHERE cs.branch_id = @branch AND cs.business_date = @date
                    AND m.movement_type = 'PayOut'), 0),
               COALESCE((SELECT SUM(cp.amount) FROM customer_payments cp
                  WHERE cp.branch_id = @branch AND cp.business_date = @date), 0),
               COALESCE((SELECT COUNT(*) FROM sales s
                  WHERE s.branch_id = @branch AND s.business_date = @date
                    AND s.status NOT IN ('Parked','Voided')), 0);
        """;

    // The shift-report header columns off the cash_sessions row, followed by the nine totals stored on it.
    internal const string SessionRowSql = """
        SELECT cs.session_number, cs.business_date, cs.status, u.display_name,
               cs.opened_at_utc, cs.closed_at_utc, cs.opening_float_amount,
               cs.expected_cash_amount, cs.counted_cash_amount, cs.variance_amount,
               cs.variance_reason,
               cs.total_sales_amount, cs.total_cash_sales_amount, cs.total_card_sales_amount,
               cs.total_credit_sales_amount, cs.total_refunds_amount, cs.total_payins_amount,
               cs.total_payouts_amount, cs.total_customer_payments_amount, cs.sales_count
          FROM cash_sessions cs
          JOIN app_users u ON u.id = cs.opened_by_user_id
         WHERE cs.id = @sessionId;
        """;

    /// <summary>
    /// Expected cash is computed as the opening float plus every cash movement amount except the
    /// OpeningFloat and ClosingCount types. For example, a float of 10000 and counted movements
    /// summing to 1500 gives 11500. Only the second column is read back.
    /// </summary>
    private const string ExpectedCashSql = """
        SELECT cs.status,
               cs.opening_float_amount
             + COALESCE((SELECT SUM(cm.amount) FROM cash_movements cm
                          WHERE cm.cash_session_id = cs.id
                            AND cm.movement_type NOT IN ('OpeningFloat','ClosingCount')), 0),
               cs.opened_by_user_id
          FROM cash_sessions cs
         WHERE cs.id = @sessionId;
        """;

    /// <summary>
    /// This is the only instance state. Connections are opened per report and are never held
    /// between calls.
    /// </summary>
    private readonly IMainDbConnectionSource _connections;

    /// <summary>
    /// Every read path goes through the injected source, so it is required up front.
    /// </summary>
    public ShiftTotalsReader(IMainDbConnectionSource connections)
    {
        // Rejecting null here makes construction fail rather than the first report.
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    /// <summary>
    /// Reads the report for one cash session, or <see langword="null"/> when the session does not exist.
    /// </summary>
    public async Task<ShiftReport?> ReadAsync(Guid cashSessionId, CancellationToken cancellationToken = default)
    {
        // Every statement for one report runs on this single connection. It is disposed when the
        // block exits, including on the early null return.
        var connection = _connections.OpenRead();
        await using (connection.ConfigureAwait(false))
        {
            // The header read decides everything that follows: its status picks live or stored
            // totals and feeds the expected-cash choice.
            var row = await ReadSessionRowAsync(connection, cashSessionId, cancellationToken).ConfigureAwait(false);
            if (row is not { } session)
            {
                // A missing session, or one whose opening user has no app_users row (the join is
                // inner), yields null rather than an exception.
                return null;
            }

            // Computed once and reused both to choose the totals and as the report's frozen flag,
            // so the two always agree.
            var isFrozen = IsFrozen(session.Status);
            // An open session skips the stored columns and runs the nine-aggregate ledger query. A
            // closed one uses the row it already read, with no extra round-trip.
            var totals = isFrozen
                ? session.StoredTotals
                : await ReadLedgerTotalsAsync(connection, cashSessionId, cancellationToken).ConfigureAwait(false);
            // The status and stored value are passed through so ExpectedCashAsync can make its own
            // frozen-or-live decision.
            var expectedCash = await ExpectedCashAsync(
                connection, cashSessionId, session.Status, session.StoredExpectedCashMinor, cancellationToken).ConfigureAwait(false);

            // Header fields come straight from the session row, while expected cash and totals
            // come from the branches above.
            return new ShiftReport(
                cashSessionId,
                session.SessionNumber,
                session.BusinessDate,
                session.Status,
                session.OpenedByDisplayName,
                session.OpenedAtUtc,
                session.ClosedAtUtc,
                session.OpeningFloatMinor,
                expectedCash,
                session.CountedCashMinor,
                session.VarianceMinor,
                session.VarianceReason,
                isFrozen,
                totals);
        }
    }

    /// <summary>
    /// This works on a connection the caller owns and does not dispose it. Only the command created
    /// here is disposed.
    /// </summary>
    internal static async Task<ShiftTotals> ReadLedgerTotalsAsync(
        SqliteConnection connection, Guid cashSessionId, CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.CommandText = LedgerTotalsSql;
            command.Parameters.Add(SessionParameter(cashSessionId));
            // The statement name is passed so a missing-row error can say which query produced it.
            return await ReadNineAsync(command, nameof(LedgerTotalsSql), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// This maps columns 0 to 8 in SELECT order: sales total, cash, card, credit, refunds, pay-ins,
    /// pay-outs, customer payments, sales count. Both ledger queries must keep that order to match
    /// ShiftTotals. COALESCE in the SQL turns the NULL that SUM gives over no rows into 0, so
    /// GetInt64 never meets a DBNull.
    /// </summary>
    private static async Task<ShiftTotals> ReadNineAsync(
        SqliteCommand command, string statementName, CancellationToken cancellationToken)
    {
        var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        await using (reader.ConfigureAwait(false))
        {
            // A SELECT made only of scalar subqueries, with no outer FROM, returns exactly one
            // row. Reaching the throw means the statement text no longer has that shape.
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                throw new InvalidOperationException(
                    statementName + " returned no row; it selects nine aggregates and always yields one.");
            }

            return new ShiftTotals(
                reader.GetInt64(0),
                reader.GetInt64(1),
                reader.GetInt64(2),
                reader.GetInt64(3),
                reader.GetInt64(4),
                reader.GetInt64(5),
                reader.GetInt64(6),
                reader.GetInt64(7),
                reader.GetInt64(8));
        }
    }

    /// <summary>
    /// The day roll-up is scoped by branch and business date instead of session. Payments are
    /// matched through their parent sale's branch and date, and movements through their session's
    /// branch and date.
    /// </summary>
    internal static async Task<ShiftTotals> ReadDayLedgerTotalsAsync(
        SqliteConnection connection, Guid branchId, string businessDate, CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.CommandText = DayLedgerTotalsSql;
            // The branch id is encoded with the same big-endian byte layout as SessionParameter. A
            // blob comparison only matches when these bytes equal the stored ones.
            command.Parameters.Add(new SqliteParameter("@branch", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(branchId) });
            // The date is bound as plain text and compared with business_date by exact equality,
            // so its format must match the stored strings.
            command.Parameters.Add(new SqliteParameter("@date", businessDate));
            return await ReadNineAsync(command, nameof(DayLedgerTotalsSql), cancellationToken).ConfigureAwait(false);
        }
    }

    // Any status other than Open means the session's totals were frozen onto its row at close.
    internal static bool IsFrozen(string status) => !string.Equals(status, "Open", StringComparison.Ordinal);

    /// <summary>
    /// The stored figure is used only when the session is frozen and the value is non-null. For
    /// example, a Closed session with a null stored value falls back to the live query. An Open
    /// session with a stored 5000 ignores it and computes live.
    /// </summary>
    internal static async Task<long> ExpectedCashAsync(
        SqliteConnection connection,
        Guid cashSessionId,
        string status,
        long? storedExpectedCashMinor,
        CancellationToken cancellationToken)
    {
        if (IsFrozen(status) && storedExpectedCashMinor is { } storedExpectedCash)
        {
            return storedExpectedCash;
        }

        return await ReadExpectedCashAsync(connection, cashSessionId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// This returns 0 when the session id matches no cash_sessions row, rather than throwing.
    /// </summary>
    private static async Task<long> ReadExpectedCashAsync(
        SqliteConnection connection, Guid cashSessionId, CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.CommandText = ExpectedCashSql;
            command.Parameters.Add(SessionParameter(cashSessionId));
            var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using (reader.ConfigureAwait(false))
            {
                var hasRow = await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
                // Column 1 is the float-plus-movements expression. The status and user columns
                // alongside it are not read here.
                return hasRow ? reader.GetInt64(1) : 0L;
            }
        }
    }

    /// <summary>
    /// This loads the header and stored totals in one read. Columns 5 and 7 to 10 are checked for
    /// DBNull because they may be empty while a session is open; the rest are read as non-null.
    /// </summary>
    private static async Task<SessionRow?> ReadSessionRowAsync(
        SqliteConnection connection, Guid cashSessionId, CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.CommandText = SessionRowSql;
            command.Parameters.Add(SessionParameter(cashSessionId));
            var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using (reader.ConfigureAwait(false))
            {
                if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    return null;
                }

                // Ordinals 0 to 19 follow SessionRowSql's column order exactly. Reordering the
                // SELECT without changing this mapping would silently swap fields.
                return new SessionRow(
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetInt64(4),
                    reader.IsDBNull(5) ? null : reader.GetInt64(5),
                    reader.GetInt64(6),
                    reader.IsDBNull(7) ? null : reader.GetInt64(7),
                    reader.IsDBNull(8) ? null : reader.GetInt64(8),
                    reader.IsDBNull(9) ? null : reader.GetInt64(9),
                    reader.IsDBNull(10) ? null : reader.GetString(10),
                    new ShiftTotals(
                        reader.GetInt64(11),
                        reader.GetInt64(12),
                        reader.GetInt64(13),
                        reader.GetInt64(14),
                        reader.GetInt64(15),
                        reader.GetInt64(16),
                        reader.GetInt64(17),
                        reader.GetInt64(18),
                        reader.GetInt64(19)));
            }
        }
    }

    /// <summary>
    /// The session id is bound as a blob of GuidBigEndian bytes. A new parameter is built for each
    /// command that needs it.
    /// </summary>
    private static SqliteParameter SessionParameter(Guid cashSessionId) =>
        new("@sessionId", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(cashSessionId) };

    /// <summary>
    /// This holds the header plus stored values until ReadAsync decides between them. StoredTotals
    /// and StoredExpectedCashMinor are only authoritative once the session is no longer Open.
    /// </summary>
    private readonly record struct SessionRow(
        string SessionNumber,
        string BusinessDate,
        string Status,
        string OpenedByDisplayName,
        long OpenedAtUtc,
        long? ClosedAtUtc,
        long OpeningFloatMinor,
        long? StoredExpectedCashMinor,
        long? CountedCashMinor,
        long? VarianceMinor,
        string? VarianceReason,
        ShiftTotals StoredTotals);
}
