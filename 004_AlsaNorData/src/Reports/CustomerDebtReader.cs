/*
 * Reads customer debts on demand, each call on its own read connection. The debtor list comes
 * straight from the stored balance on each customer. A statement is instead rebuilt by merging
 * credit sales and customer payments into one time-ordered list and summing them from zero.
 */
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Reports;

/// <summary>
/// The debts side of the customer register: who owes money, and one customer's statement — each
/// credit sale raising the balance and each collection (or its reversal) lowering or restoring it.
/// </summary>
public sealed class CustomerDebtReader
{
    /// <summary>
    /// The sixth column is a sort key (0 for a sale, 1 for a payment, 2 for a reversal), so entries
    /// at the same instant always appear in that order. Payment amounts are negated before they are
    /// summed.
    /// </summary>
    private const string StatementSql = """
        SELECT sale_datetime_utc, business_date, 'Sale', invoice_number, credit_amount, 0
          FROM sales
         WHERE customer_id = @customer AND credit_amount > 0 AND status = 'Completed'
        UNION ALL
        SELECT received_at_utc, business_date,
               CASE WHEN reverses_payment_id IS NULL THEN 'Payment' ELSE 'PaymentReversal' END,
               payment_number, -amount, CASE WHEN reverses_payment_id IS NULL THEN 1 ELSE 2 END
          FROM customer_payments
         WHERE customer_id = @customer
         ORDER BY 1, 6;
        """;

    private readonly IMainDbConnectionSource _connections;

    public CustomerDebtReader(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    /// <summary>Every live customer who owes money, largest debt first.</summary>
    public async Task<IReadOnlyList<DebtorRow>> ReadDebtorsAsync(CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = _connections.OpenRead();
        await using SqliteCommand command = connection.CreateCommand();
        // Missing code, name or phone become empty strings, so the reader can call GetString
        // without a null check. Zero and credit balances are left out.
        command.CommandText = """
            SELECT id, COALESCE(customer_code, ''), COALESCE(full_name, ''), COALESCE(phone, ''), balance_amount
              FROM customers
             WHERE is_deleted = 0 AND balance_amount > 0
             ORDER BY balance_amount DESC, full_name;
            """;
        List<DebtorRow> rows = [];
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            rows.Add(new DebtorRow(
                GuidBigEndian.FromBytes((byte[])reader[0]), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetInt64(4)));
        }

        return rows;
    }

    /// <summary>The customer's statement, oldest first, with the balance after each entry.</summary>
    public async Task<IReadOnlyList<StatementRow>> ReadStatementAsync(Guid customerId, CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = _connections.OpenRead();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = StatementSql;
        command.Parameters.Add(new SqliteParameter("@customer", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(customerId) });
        List<StatementRow> rows = [];
        // The balance starts at zero and is a running sum. For example, a credit sale of 50000
        // followed by a payment of 20000 gives balances of 50000 and then 30000. An unknown
        // customer gets an empty list.
        long balance = 0;
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            long amount = reader.GetInt64(4);
            // The addition is checked, so a statement whose sum exceeds the range of long throws
            // OverflowException rather than wrapping.
            balance = checked(balance + amount);
            rows.Add(new StatementRow(reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), amount, balance));
        }

        return rows;
    }
}
