using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Purchasing;

/// <summary>One line of a supplier's statement.</summary>
/// <param name="Kind"><c>Opening</c>, <c>PurchaseInvoice</c>, <c>SupplierReturn</c>, <c>Payment</c> or <c>Discount</c>.</param>
/// <param name="BusinessDate">The business day it belongs to (empty for the opening balance).</param>
/// <param name="DocumentNumber">The document's number here (invoice, return or settlement number).</param>
/// <param name="Detail">The supplier's own reference, the payment method, or the reason.</param>
/// <param name="DebitMinor">What it takes off what is owed.</param>
/// <param name="CreditMinor">What it adds to what is owed.</param>
/// <param name="BalanceAfterMinor">What is owed after it; positive when the pharmacy owes the supplier.</param>
/// <param name="IsReversal">Whether the line undoes an earlier one.</param>
public sealed record SupplierAccountLine(
    string Kind,
    string BusinessDate,
    string DocumentNumber,
    string Detail,
    long DebitMinor,
    long CreditMinor,
    long BalanceAfterMinor,
    bool IsReversal);

/// <summary>A supplier's account: the totals and the statement they come from.</summary>
/// <param name="SupplierId">The supplier.</param>
/// <param name="OpeningMinor">The balance carried over when the supplier was created.</param>
/// <param name="InvoicedMinor">Posted purchase invoices.</param>
/// <param name="ReturnedMinor">Posted returns settled on the account (by credit note, or still pending).</param>
/// <param name="PaidMinor">Payments.</param>
/// <param name="DiscountedMinor">Discounts the supplier granted.</param>
/// <param name="Lines">The statement, oldest first.</param>
public sealed record SupplierAccount(
    Guid SupplierId,
    long OpeningMinor,
    long InvoicedMinor,
    long ReturnedMinor,
    long PaidMinor,
    long DiscountedMinor,
    IReadOnlyList<SupplierAccountLine> Lines)
{
    /// <summary>What the pharmacy owes the supplier; negative when the supplier owes the pharmacy.</summary>
    public long BalanceMinor => OpeningMinor + InvoicedMinor - ReturnedMinor - PaidMinor - DiscountedMinor;
}

/// <summary>
/// Reads a supplier's account from the documents themselves: the opening balance, posted purchase
/// invoices, posted returns settled on the account, and the settlements. Returns settled in cash or
/// by replacement are squared outside the account and do not appear on it.
/// </summary>
public sealed class SupplierAccountReader
{
    private const string StatementSql = """
        SELECT kind, business_date, document_number, detail, debit, credit, at_utc FROM (
            SELECT 'PurchaseInvoice' AS kind, business_date, invoice_number AS document_number,
                   supplier_invoice_no AS detail, 0 AS debit, total_amount AS credit,
                   COALESCE(posted_at_utc, received_at_utc) AS at_utc, 1 AS ord
              FROM purchase_invoices
             WHERE supplier_id = @supplier AND status = 'Posted'
            UNION ALL
            SELECT 'SupplierReturn', business_date, return_number, reason, total_amount, 0,
                   COALESCE(posted_at_utc, created_at_utc), 2
              FROM supplier_returns
             WHERE supplier_id = @supplier AND status = 'Posted'
               AND settlement_type IN ('CreditNote', 'Pending')
            UNION ALL
            SELECT settlement_type, business_date, settlement_number,
                   CASE settlement_type WHEN 'Payment' THEN payment_method ELSE reason_ar END,
                   amount, 0, occurred_at_utc, 3
              FROM supplier_settlements
             WHERE supplier_id = @supplier)
         ORDER BY at_utc, ord, document_number;
        """;

    private readonly IMainDbConnectionSource _connections;

    public SupplierAccountReader(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    /// <summary>The supplier's account as it stands.</summary>
    /// <exception cref="ArgumentException">No such supplier.</exception>
    public async Task<SupplierAccount> ReadAsync(Guid supplierId, CancellationToken cancellationToken = default)
    {
        await using var connection = _connections.OpenRead();
        long opening;
        await using (var head = WriteGate.CreateCommand(connection))
        {
            head.CommandText = "SELECT opening_balance_amount FROM suppliers WHERE id = @supplier;";
            head.Parameters.Add(new SqliteParameter("@supplier", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(supplierId) });
            opening = await head.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is long value
                ? value
                : throw new ArgumentException(FormattableString.Invariant($"Supplier {supplierId} does not exist."), nameof(supplierId));
        }

        var lines = new List<SupplierAccountLine>();
        long balance = opening;
        if (opening != 0)
        {
            lines.Add(new SupplierAccountLine(
                "Opening", string.Empty, string.Empty, string.Empty,
                opening < 0 ? -opening : 0, opening > 0 ? opening : 0, balance, false));
        }

        long invoiced = 0, returned = 0, paid = 0, discounted = 0;
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText = StatementSql;
        command.Parameters.Add(new SqliteParameter("@supplier", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(supplierId) });
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            string kind = reader.GetString(0);
            long debit = reader.GetInt64(4);
            long credit = reader.GetInt64(5);
            switch (kind)
            {
                case "PurchaseInvoice": invoiced += credit; break;
                case "SupplierReturn": returned += debit; break;
                case "Payment": paid += debit; break;
                default: discounted += debit; break;
            }

            balance = checked(balance + credit - debit);
            lines.Add(new SupplierAccountLine(
                kind, reader.GetString(1), reader.GetString(2), reader.GetString(3), debit, credit, balance, false));
        }

        return new SupplierAccount(supplierId, opening, invoiced, returned, paid, discounted, lines);
    }
}
