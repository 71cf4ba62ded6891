/*
 * Builds a register of collected controlled prescriptions whose collection time falls in a
 * half-open UTC millisecond window, one row per controlled item line, with batch numbers from
 * linked sales and the dispensing user's name. ReadAsync opens a read connection, binds the window
 * plus a limit one above the cap, and maps each result row in order. The extra row only signals
 * truncation.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Reports;

public sealed record ControlledRegisterRow(
    Guid PrescriptionId,
    long CollectedAtUtcMs,
    string PrescriptionNumber,
    string PatientName,
    string PatientPhone,
    string ItemNameAr,
    long QtyBase,
    string BaseUnitCode,
    string BatchNumbers,
    string DispensedByName);

public sealed class ControlledRegisterReader
{
    public const int MaxRows = 2000;

    /// <summary>
    /// Batches are the distinct batch snapshots from sales tied to the same prescription and item,
    /// joined by GROUP_CONCAT. Both COALESCE calls turn a missing value into an empty string, so
    /// the string reads never meet NULL.
    /// </summary>
    internal const string RegisterSql =
        """
        SELECT p.id, p.collected_at_utc, p.prescription_number, p.patient_name, p.patient_phone,
               i.name_ar, pl.qty_base, i.base_unit_code,
               COALESCE((SELECT GROUP_CONCAT(DISTINCT sl.batch_no_snapshot)
                           FROM sale_lines sl
                           JOIN sales s ON s.id = sl.sale_id
                          WHERE s.prescription_id = p.id AND sl.item_id = pl.item_id), '') AS batches,
               COALESCE(u.display_name, '') AS dispensed_by
          FROM prescriptions p
          JOIN prescription_lines pl ON pl.prescription_id = p.id
          JOIN items i ON i.id = pl.item_id AND i.is_controlled = 1
          LEFT JOIN app_users u ON u.id = p.dispensed_by_user_id
         WHERE p.is_controlled = 1
           AND p.status = 'Collected'
           AND p.is_deleted = 0
           AND p.collected_at_utc >= @from
           AND p.collected_at_utc <  @to
         ORDER BY p.collected_at_utc ASC, pl.line_no ASC
         LIMIT @limit;
        """;

    private readonly IMainDbConnectionSource _connections;

    public ControlledRegisterReader(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    public async Task<ControlledRegister> ReadAsync(
        long fromUnixMsInclusive, long toUnixMsExclusive, CancellationToken cancellationToken = default)
    {
        // An empty or inverted window returns an empty, untruncated register without opening a
        // connection. For example, from = to = 1000 gives no rows.
        if (toUnixMsExclusive <= fromUnixMsInclusive)
        {
            return new ControlledRegister([], Truncated: false);
        }

        var rows = new List<ControlledRegisterRow>();
        await using var connection = _connections.OpenRead();
        await using var command = connection.CreateCommand();
        command.CommandText = RegisterSql;
        command.Parameters.Add(new SqliteParameter("@from", SqliteType.Integer) { Value = fromUnixMsInclusive });
        command.Parameters.Add(new SqliteParameter("@to", SqliteType.Integer) { Value = toUnixMsExclusive });
        // Asking for 2001 rows lets the code tell a result of exactly 2000 rows from a longer one.
        command.Parameters.Add(new SqliteParameter("@limit", SqliteType.Integer) { Value = (long)MaxRows + 1 });
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Ordinals follow the SELECT list. The id column is read as a byte array and turned
            // into a Guid by GuidBigEndian.
            rows.Add(new ControlledRegisterRow(
                GuidBigEndian.FromBytes((byte[])reader[0]),
                reader.GetInt64(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                reader.GetInt64(6),
                reader.GetString(7),
                reader.GetString(8),
                reader.GetString(9)));
        }
        var truncated = rows.Count > MaxRows;
        if (truncated)
        {
            // Drops the 2001st row so at most MaxRows are returned while Truncated stays true.
            rows.RemoveAt(rows.Count - 1);
        }

        return new ControlledRegister(rows, truncated);
    }
}

public sealed record ControlledRegister(IReadOnlyList<ControlledRegisterRow> Rows, bool Truncated);
