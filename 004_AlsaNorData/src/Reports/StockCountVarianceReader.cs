/*
 * Builds the stock-count variance report for one business-date range. ReadAsync opens a read
 * connection and resolves this branch's id on it. It then runs a single SQL statement through
 * QueryAsync and rolls the resulting lines up three times with Group: by section, by counting user
 * and by cash session. Because the SQL is assembled from constants, the column order in SelectSql
 * and the ordinal reads in QueryAsync must change together. Rows come back newest first, which
 * also decides each group's label, and all sums use checked arithmetic so an overflowing total
 * throws instead of wrapping.
 */
using Microsoft.Data.Sqlite;
using AlsaNor.Core;
using AlsaNor.Core.Ids;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;

namespace AlsaNor.Data.Reports;

/// <summary>
/// Reads report 68's stock-count variance lines from the shop database, read-only. One statement selects
/// every <c>StockCountAdjust</c> movement of this branch within the business-date range and resolves it to
/// its count line, count session, item, batch, section (LEFT join on <c>item_categories</c>), counting user
/// (LEFT join on <c>app_users</c>) and the cash session of the counting device that was open at count time.
/// </summary>
public sealed class StockCountVarianceReader(IMainDbConnectionSource connections)
{
	/// <summary>
	/// Fallback group labels, which Group uses when a line's key is null or its resolved name is
	/// blank.
	/// </summary>
	private const string UnattributedSection = "بلا تصنيف";
	private const string UnattributedCounter = "بلا عادّ مسجَّل";
	private const string UnattributedShift = "خارج الورديّات";

	// The latest cash session on the counting device that was open when the line was counted.
	private const string ShiftSubquery =
		"(SELECT cs2.id FROM cash_sessions cs2 WHERE "
		+ "cs2.branch_id = sm.branch_id AND cs2.device_id = scs.device_id AND "
		+ "scl.counted_at_utc >= cs2.opened_at_utc AND (cs2.closed_at_utc IS NULL OR scl.counted_at_utc <= "
		+ "cs2.closed_at_utc) ORDER BY cs2.opened_at_utc DESC LIMIT 1)";

	/// <summary>
	/// QueryAsync reads these columns by position. Inner joins drop any adjustment whose count
	/// line, session, item or batch row is missing. The LEFT joins keep lines with no category,
	/// user or matching shift, and COALESCE turns those absent names into empty strings so
	/// GetString never meets NULL. A NULL counted_at_utc makes every comparison in the shift
	/// subquery fail, so such a line gets no cash session.
	/// </summary>
	private const string SelectSql =
		"SELECT sm.id, sm.business_date, scs.id, scs.count_number, scs.scope_type, scs.scope_location_code, "
		+ "sm.item_id, i.name_ar, i.category_id, COALESCE(cat.name_ar, ''), sm.item_batch_id, b.batch_no, "
		+ "scl.system_qty_base, COALESCE(scl.counted_qty_base, 0), sm.qty_delta, scl.unit_cost, "
		+ "scl.variance_value_amount, scl.counted_by_user_id, COALESCE(cu.display_name, ''), "
		+ "COALESCE(scl.counted_at_utc, 0), cs.id, COALESCE(cs.session_number, '') "
		+ "FROM stock_movements sm "
		+ "JOIN stock_count_lines scl ON scl.id = sm.source_doc_line_id "
		+ "JOIN stock_count_sessions scs ON scs.id = sm.source_doc_id "
		+ "JOIN items i ON i.id = sm.item_id "
		+ "JOIN item_batches b ON b.id = sm.item_batch_id "
		+ "LEFT JOIN item_categories cat ON cat.id = i.category_id "
		+ "LEFT JOIN app_users cu ON cu.id = scl.counted_by_user_id "
		+ "LEFT JOIN cash_sessions cs ON cs.id = " + ShiftSubquery;

	/// <summary>
	/// BETWEEN is inclusive at both ends, so passing the same date as from and to selects that
	/// single day. The descending order by occurrence time fixes the order of Lines and decides
	/// which row names each group.
	/// </summary>
	internal const string Where =
		"WHERE sm.movement_type = 'StockCountAdjust' AND sm.branch_id = @branch "
		+ "AND sm.business_date BETWEEN @from AND @to "
		+ "ORDER BY sm.occurred_at_utc DESC";

	private readonly IMainDbConnectionSource _connections =
		connections ?? throw new ArgumentNullException(nameof(connections));

	// The counter's name is the current display name; the group key is the captured counted_by_user_id.
	internal static string Sql() => SelectSql + " " + Where + ";";

	public async Task<StockCountVarianceReport> ReadAsync(
		string fromBusinessDate, string toBusinessDate, CancellationToken cancellationToken = default)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(fromBusinessDate);
		ArgumentException.ThrowIfNullOrWhiteSpace(toBusinessDate);
		// The branch lookup and the variance query share this one connection, which is disposed
		// when ReadAsync returns or throws.
		var connection = _connections.OpenRead();
		await using var connectionScope = connection.ConfigureAwait(false);
		var branchId = await SaleContextReader.ReadThisBranchAsync(connection, cancellationToken).ConfigureAwait(false);
		var lines = await QueryAsync(connection, branchId, fromBusinessDate, toBusinessDate, cancellationToken)
			.ConfigureAwait(false);
		// All three roll-ups are computed from the same line list, so each one accounts for every
		// line exactly once.
		return new StockCountVarianceReport(
			lines,
			Group(lines, row => row.SectionId, row => row.SectionNameAr, UnattributedSection),
			Group(lines, row => row.CountedByUserId, row => row.CountedByNameAr, UnattributedCounter),
			Group(lines, row => row.CashSessionId, row => row.CashSessionNumber, UnattributedShift));
	}

	private static IReadOnlyList<StockCountVarianceGroup> Group(
		IReadOnlyList<StockCountVarianceRow> lines, Func<StockCountVarianceRow, Guid?> key,
		Func<StockCountVarianceRow, string> label, string unattributedLabelAr)
	{
		// Keys are the id's invariant D-format text, or the empty string for a null id, so all
		// lines lacking a section, user or shift fall into one shared group.
		var groups = new Dictionary<string, StockCountVarianceGroup>(StringComparer.Ordinal);
		for (var index = 0; index < lines.Count; index++)
		{
			var row = lines[index];
			var id = key(row);
			var identity = id?.ToString("D", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
			var text = label(row);
			// The label is computed for every row but used only when a group is first created, so
			// the newest row names the group. A real id with a blank name keeps its own group
			// under the fallback label.
			var record = id is null || string.IsNullOrWhiteSpace(text)
				? unattributedLabelAr : text;
			var current = groups.TryGetValue(identity, out var existing)
				? existing : new StockCountVarianceGroup(identity, record, 0, 0, 0, 0);
			groups[identity] = current with
			{
				Lines = current.Lines + 1,
				ShortLines = current.ShortLines + (row.VarianceQtyBase < 0 ? 1 : 0),
				VarianceQtyBase = checked(current.VarianceQtyBase + row.VarianceQtyBase),
				VarianceValueMinor = checked(current.VarianceValueMinor + row.VarianceValueMinor)
			};
		}

		var grouped = groups.Values.ToList();
		// Sorting ascending by value variance puts the most negative totals first. Ties fall back
		// to ordinal label order, so equal totals come out in a fixed order.
		grouped.Sort((left, right) =>
		{
			var byValue = left.VarianceValueMinor.CompareTo(right.VarianceValueMinor);
			return byValue != 0 ? byValue : string.CompareOrdinal(left.LabelAr, right.LabelAr);
		});
		return grouped;
	}

	private static async Task<IReadOnlyList<StockCountVarianceRow>> QueryAsync(
		SqliteConnection connection, Guid branchId, string from, string to, CancellationToken cancellationToken)
	{
		var command = connection.CreateCommand();
		await using var commandScope = command.ConfigureAwait(false);
		command.CommandText = Sql();
		// The branch id is bound as a blob using GuidBigEndian's byte order, and the equality only
		// matches if branch_id is stored the same way.
		command.Parameters.Add(new SqliteParameter("@branch", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(branchId) });
		command.Parameters.Add(new SqliteParameter("@from", from));
		command.Parameters.Add(new SqliteParameter("@to", to));
		var rows = new List<StockCountVarianceRow>();
		var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
		await using var readerScope = reader.ConfigureAwait(false);
		while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
		{
			// Columns 8, 17 and 20 (category, counting user and cash session) come from LEFT joins
			// and are checked for NULL, mapping to null Guids. The other optional values were
			// already coalesced in the SQL.
			rows.Add(new StockCountVarianceRow(
				GuidBigEndian.FromBytes((byte[])reader[0]), reader.GetString(1),
				GuidBigEndian.FromBytes((byte[])reader[2]), reader.GetString(3), reader.GetString(4), reader.GetString(5),
				GuidBigEndian.FromBytes((byte[])reader[6]), reader.GetString(7),
				reader.IsDBNull(8) ? null : GuidBigEndian.FromBytes((byte[])reader[8]), reader.GetString(9),
				GuidBigEndian.FromBytes((byte[])reader[10]), reader.GetString(11),
				reader.GetInt64(12), reader.GetInt64(13), reader.GetInt64(14), reader.GetInt64(15), reader.GetInt64(16),
				reader.IsDBNull(17) ? null : GuidBigEndian.FromBytes((byte[])reader[17]),
				reader.GetString(18), reader.GetInt64(19),
				reader.IsDBNull(20) ? null : GuidBigEndian.FromBytes((byte[])reader[20]),
				reader.GetString(21)));
		}

		return rows;
	}
}
