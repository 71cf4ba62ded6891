/*
 * Builds one cash session's cash book in two reads on the same connection. The session row
 * supplies the opening float as the first line. The session's movements are then read in time
 * order, and each one is classified and added to a running balance that starts at the float. The
 * in and out totals are summed afterwards from all the lines, including the opening one.
 */
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Reports;

/// <summary>
/// Reads a shift's cash book: the opening float, then every <c>cash_movements</c> row of the session in
/// the order it happened, each with its running drawer balance. The last balance is the expected cash.
/// </summary>
public sealed class CashBookReader
{
    /// <summary>
    /// Opening-float and closing-count movements are excluded because the float line comes from the
    /// session row itself. Ties on the same millisecond fall back to rowid, so they keep their
    /// insertion order.
    /// </summary>
    private const string MovementsSql = """
        SELECT m.id, m.occurred_at_utc, m.movement_type, m.amount, m.reason, m.reference_doc_type,
               c.name_ar, e.id, e.reverses_expense_id, COALESCE(u.display_name, ''),
               EXISTS (SELECT 1 FROM employee_advances a WHERE a.cash_movement_id = m.id)
          FROM cash_movements m
          LEFT JOIN expenses e ON e.cash_movement_id = m.id
          LEFT JOIN expense_categories c ON c.id = e.expense_category_id
          LEFT JOIN app_users u ON u.id = m.app_user_id
         WHERE m.cash_session_id = @session
           AND m.movement_type NOT IN ('OpeningFloat','ClosingCount')
         ORDER BY m.occurred_at_utc, m.rowid;
        """;

    private readonly IMainDbConnectionSource _connections;

    public CashBookReader(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    /// <summary>The session's cash book, or null when no session has that id.</summary>
    public async Task<CashBook?> ReadAsync(Guid cashSessionId, CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = _connections.OpenRead();
        // The session id is encoded once and bound to both queries.
        byte[] session = GuidBigEndian.ToBytes(cashSessionId);
        List<CashBookLine> lines = [];
        await using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = """
                SELECT cs.opened_at_utc, cs.opening_float_amount, COALESCE(u.display_name, '')
                  FROM cash_sessions cs LEFT JOIN app_users u ON u.id = cs.opened_by_user_id
                 WHERE cs.id = @session;
                """;
            command.Parameters.Add(new SqliteParameter("@session", SqliteType.Blob) { Value = session });
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // An unknown session id returns null before the movement query runs. A session with no
            // movements returns a book holding only the opening line.
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                return null;
            }

            // The opening line has no movement id, and its running balance equals the float
            // itself.
            long opening = reader.GetInt64(1);
            lines.Add(new CashBookLine(
                null, reader.GetInt64(0), CashBookClass.OpeningFloat, "OpeningFloat", opening, "الرصيد الافتتاحي", null, null,
                false, reader.GetString(2), opening));
        }

        // The running balance starts from the opening float, so each later line shows the drawer
        // amount after that movement.
        long balance = lines[0].AmountMinor;
        await using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = MovementsSql;
            command.Parameters.Add(new SqliteParameter("@session", SqliteType.Blob) { Value = session });
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                string movementType = reader.GetString(2);
                long amount = reader.GetInt64(3);
                // A movement counts as an expense only when an expenses row points at it through
                // the left join. That row's id, category and reversal link fill the expense
                // fields.
                bool isExpense = !reader.IsDBNull(7);
                // The addition is checked, so a total beyond the range of long throws
                // OverflowException instead of wrapping.
                balance = checked(balance + amount);
                // ClassOf tests the expense and advance rows first, then the movement type, then
                // the referenced document. For example, a 'PayOut' movement that references
                // 'SupplierSettlement' is classed as SupplierPayment, while a PayOut referencing
                // nothing known is Other.
                lines.Add(new CashBookLine(
                    GuidBigEndian.FromBytes((byte[])reader[0]),
                    reader.GetInt64(1),
                    ClassOf(movementType, reader.IsDBNull(5) ? string.Empty : reader.GetString(5), isExpense, reader.GetInt64(10) != 0),
                    movementType,
                    amount,
                    reader.GetString(4),
                    reader.IsDBNull(6) ? null : reader.GetString(6),
                    isExpense ? GuidBigEndian.FromBytes((byte[])reader[7]) : null,
                    !reader.IsDBNull(8),
                    reader.GetString(9),
                    balance));
            }
        }

        // A positive opening float counts toward the in total. Lines whose amount is zero count
        // toward neither total.
        return new CashBook(
            cashSessionId,
            lines,
            lines.Where(l => l.AmountMinor > 0).Sum(l => l.AmountMinor),
            lines.Where(l => l.AmountMinor < 0).Sum(l => l.AmountMinor));
    }

    /// <summary>Expenses and advances by their own rows; the rest by movement type, then by the document they reference.</summary>
    private static CashBookClass ClassOf(string movementType, string referenceDocType, bool isExpense, bool isAdvance) =>
        isExpense ? CashBookClass.Expense : isAdvance ? CashBookClass.EmployeeAdvance : movementType switch
        {
            "SaleCash" => CashBookClass.CashSale,
            "CustomerPayment" => CashBookClass.CreditSale,
            "RefundOut" => CashBookClass.Return,
            "SupplierPayment" => CashBookClass.SupplierPayment,
            _ => referenceDocType is "SupplierPayment" or "SupplierSettlement" ? CashBookClass.SupplierPayment : CashBookClass.Other,
        };
}
