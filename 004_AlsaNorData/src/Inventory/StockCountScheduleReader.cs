using System.Data.Common;
using System.Globalization;

using Microsoft.Data.Sqlite;

using AlsaNor.Core.Ids;
using AlsaNor.Core.Time;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;

namespace AlsaNor.Data.Inventory;

/// <summary>
/// Says which shelves are most worth a cycle count, ranked by stock value on
/// hand, recent movement and the days since their last posted count.
/// Read-only and deterministic: the same rows give the same order, and the
/// location code breaks ties.
/// </summary>
public sealed class StockCountScheduleReader
{
    /// <summary>
    /// The day count used for a shelf that has no posted count. The query
    /// reads <c>0</c> for such a shelf, never a NULL, so never-counted shelves
    /// rank as if counted a year ago.
    /// </summary>
    public const int NeverCountedDays = 365;

    /// <summary>
    /// How far back <c>stock_movements</c> is summed for the units-moved
    /// signal. <c>qty_delta</c> is signed, so the sum takes its absolute value.
    /// </summary>
    public const int VelocityWindowDays = 90;

    private readonly IMainDbConnectionSource _connections;
    private readonly IClock _clock;

    public StockCountScheduleReader(IMainDbConnectionSource connections, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(clock);
        _connections = connections;
        _clock = clock;
    }

    /// <remarks>
    /// Two reads on one connection: this device's branch, then one query
    /// grouped by <c>location_code</c> over the branch's active and depleted
    /// batches. Value on hand is quantity on hand times purchase price.
    /// </remarks>
    public async Task<IReadOnlyList<StockCountDue>> ReadDueAsync(
        int take = 10, CancellationToken cancellationToken = default)
    {
        // Millisecond Unix time on both sides; the window start is 90 × 86,400,000 = 7,776,000,000
        // ms before now, cast to long first so the product cannot overflow int.
        var nowUtcMs = _clock.UnixMillisecondsUtc();
        var velocityFromUtcMs = nowUtcMs - (long)VelocityWindowDays * 86_400_000;

        var rows = new List<StockCountDue>();
        var connection = _connections.OpenRead();
        await using var connectionLease = connection.ConfigureAwait(false);
        // Both reads share this one connection, so the branch read must finish before the grouped
        // query runs.
        var branch = await SaleContextReader.ReadThisBranchAsync(connection, cancellationToken).ConfigureAwait(false);

        // No `WHERE qty_on_hand_base > 0`, deliberately: a shelf whose every
        // row is depleted is exactly the shelf a stocktake is here to confirm,
        // and the value column is 0 on it anyway.
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.CommandText = """
                SELECT b.location_code,
                       COUNT(*),
                       COALESCE(SUM(b.qty_on_hand_base * b.purchase_price), 0),
                       COALESCE(SUM((SELECT COALESCE(SUM(ABS(m.qty_delta)), 0)
                                       FROM stock_movements m
                                      WHERE m.item_batch_id = b.id
                                        AND m.occurred_at_utc >= @since)), 0),
                       MAX(COALESCE((SELECT MAX(s.posted_at_utc)
                                       FROM stock_count_lines l
                                       JOIN stock_count_sessions s
                                         ON s.id = l.stock_count_session_id
                                      WHERE l.item_batch_id = b.id
                                        AND s.status = 'Posted'), 0))
                  FROM item_batches b
                 WHERE b.branch_id = @branchId
                   AND b.is_deleted = 0
                   AND b.status IN ('Active','Depleted')
                 GROUP BY b.location_code;
                """;
            // The branch id is bound as a big-endian GUID blob, so it must match how branch_id is
            // stored for the equality to hold.
            command.Parameters.Add(new SqliteParameter("@branchId", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(branch) });
            // Movements exactly at the window start count, since the query compares with >=.
            command.Parameters.Add(new SqliteParameter("@since", velocityFromUtcMs));

            var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using var readerLease = reader.ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Column 4 is 0 for a shelf with no posted count, because the query coalesces each
                // batch's missing count to 0 before taking MAX.
                var lastCountedMs = reader.GetInt64(4);
                // 0 never becomes "0 days ago": that would rank a shelf nobody
                // has ever counted below one counted yesterday. Clock skew
                // (negative days) clamps to 0.
                int? daysSinceLastCounted = lastCountedMs == 0
                    ? null
                    : (int)Math.Max(0, (nowUtcMs - lastCountedMs) / 86_400_000);

                var valueOnHandMilli = reader.GetInt64(2);
                var unitsMovedRecently = reader.GetInt64(3);
                // Priority is computed from the already-clamped day count, so a shelf with skewed
                // clock dates ranks as counted today, not in the future.
                rows.Add(new StockCountDue(
                    LocationCode: reader.GetString(0),
                    BatchCount: reader.GetInt32(1),
                    ValueOnHandMilli: valueOnHandMilli,
                    UnitsMovedRecently: unitsMovedRecently,
                    DaysSinceLastCounted: daysSinceLastCounted,
                    Priority: PriorityOf(valueOnHandMilli, unitsMovedRecently, daysSinceLastCounted)));
            }
        }

        // Ordinal on the code AFTER priority: two shelves must not swap places
        // between reads for no reason the cashier could see — same inputs,
        // same order.
        rows.Sort((left, right) => right.Priority == left.Priority
            ? string.CompareOrdinal(left.LocationCode, right.LocationCode)
            : right.Priority.CompareTo(left.Priority));

        // A take of zero or below still returns at most one row rather than none.
        var limit = Math.Max(1, take);
        // The list is returned as is when it already fits, so the caller may get the same list
        // instance that was sorted.
        return rows.Count <= limit ? rows : rows.GetRange(0, limit);
    }

    /// <summary>
    /// Exposed rather than buried in the SQL so the formula is one place a
    /// change of mind edits, and so it can be asserted on directly. Signals
    /// taken: value on hand, movement velocity, recency. Overflow pins to
    /// <see cref="long.MaxValue"/> rather than wrapping.
    /// </summary>
    public static long PriorityOf(long valueOnHandMilli, long unitsMovedRecently, int? daysSinceLastCounted)
    {
        // A never-counted shelf takes 365 here, so its recency weight is the largest a counted
        // shelf reaches only after a year.
        var days = (long)(daysSinceLastCounted ?? NeverCountedDays);
        // Value is in thousandths, so it is cut to whole units, while each unit moved weighs
        // 1,000; e.g. 50,000,000 milli and 20 units give 50,000 + 20,000 = 70,000.
        var activity = valueOnHandMilli / 1_000 + unitsMovedRecently * 1_000;
        // Days of 0 (counted today) give a priority of 0, and the max with 1 only keeps the
        // overflow check from dividing by zero; e.g. 70,000 × 12 days = 840,000.
        return activity > long.MaxValue / Math.Max(days, 1) ? long.MaxValue : activity * days;
    }

    /// <summary>The velocity window's label, as shown on the row.</summary>
    public static string VelocityWindowAr => string.Format(CultureInfo.InvariantCulture, "آخر {0} يوم", VelocityWindowDays);
}
