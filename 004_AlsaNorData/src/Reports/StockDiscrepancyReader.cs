using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;

namespace AlsaNor.Data.Reports;

/// <summary>The recorded stock discrepancies of a business-date range, split by whether an owner approved them.</summary>
/// <param name="Unapproved">Lines recorded without an approver, oldest first.</param>
/// <param name="Approved">Lines an approver signed for, oldest first.</param>
public sealed record StockDiscrepancyReport(
    IReadOnlyList<StockDiscrepancyRow> Unapproved,
    IReadOnlyList<StockDiscrepancyRow> Approved);

/// <summary>
/// Reads the shortage adjustments recorded at the till: the <c>Adjustment</c> stock movements a sale wrote
/// for stock the shelf held but the ledger did not (each its own movement, its reason code from
/// <see cref="AlsaNor.Core.Inventory.ShortageReasonCodes"/>). A stock correction made outside a sale is not
/// one of them. <b>Read-only.</b>
/// </summary>
public sealed class StockDiscrepancyReader
{
    internal const string SelectSql = """
SELECT sm.id, sm.business_date, sm.item_id, i.name_ar, sm.item_batch_id, b.batch_no, sm.qty_delta,
       sm.reason_code, sm.notes, sm.app_user_id, sm.approved_by_user_id
  FROM stock_movements sm
  JOIN items i ON i.id = sm.item_id
  JOIN item_batches b ON b.id = sm.item_batch_id
 WHERE sm.branch_id = @branch
   AND sm.business_date BETWEEN @from AND @to
   AND sm.source_doc_type = 'Adjustment'
   AND EXISTS (SELECT 1 FROM sales s WHERE s.id = sm.source_doc_id)
 ORDER BY sm.occurred_at_utc, sm.id;
""";

    private readonly IMainDbConnectionSource _connections;

    /// <summary>Builds the reader over the main database's read connections.</summary>
    public StockDiscrepancyReader(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    /// <summary>This branch's discrepancy lines between two business dates, both inclusive.</summary>
    public async Task<StockDiscrepancyReport> ReadAsync(
        string fromBusinessDate, string toBusinessDate, CancellationToken cancellationToken = default)
    {
        ReportDates.Require(fromBusinessDate, nameof(fromBusinessDate));
        ReportDates.Require(toBusinessDate, nameof(toBusinessDate));

        await using SqliteConnection connection = _connections.OpenRead();
        Guid branchId = await SaleContextReader.ReadThisBranchAsync(connection, cancellationToken).ConfigureAwait(false);

        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = SelectSql;
        command.Parameters.AddWithValue("@branch", GuidBigEndian.ToBytes(branchId));
        command.Parameters.AddWithValue("@from", fromBusinessDate);
        command.Parameters.AddWithValue("@to", toBusinessDate);

        var unapproved = new List<StockDiscrepancyRow>();
        var approved = new List<StockDiscrepancyRow>();
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            Guid? approver = reader.IsDBNull(10) ? null : GuidBigEndian.FromBytes((byte[])reader[10]);
            var row = new StockDiscrepancyRow(
                GuidBigEndian.FromBytes((byte[])reader[0]),
                reader.GetString(1),
                GuidBigEndian.FromBytes((byte[])reader[2]),
                reader.GetString(3),
                GuidBigEndian.FromBytes((byte[])reader[4]),
                reader.GetString(5),
                reader.GetInt64(6),
                reader.GetString(7),
                reader.GetString(8),
                reader.IsDBNull(9) ? Guid.Empty : GuidBigEndian.FromBytes((byte[])reader[9]),
                approver);
            (approver is null ? unapproved : approved).Add(row);
        }

        return new StockDiscrepancyReport(unapproved, approved);
    }
}
