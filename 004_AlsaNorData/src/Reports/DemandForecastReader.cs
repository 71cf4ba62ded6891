using System.Text;

using Microsoft.Data.Sqlite;

using AlsaNor.Core.Ids;
using AlsaNor.Core.Time;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;

namespace AlsaNor.Data.Reports;

/// <summary>
/// Demand and sticky-stock forecast. For each item it reports the quantity sold over the evidence
/// window, the newest four weeks set against the four before, how many of those days the item was
/// even on the shelf, and the days of cover on hand. A suggested buy quantity is attached, so the
/// report and the purchase order need no second opinion.
///
/// <para>
/// Everything is read from one window, the last sixty tenant business days. Shorter looks
/// mislead in both directions: a week's worth misreads a weekend dip as a slump and a reopening
/// spike as a boom, while anything past two months is last season's business and would tell the
/// buyer to stock summer sizes in July. An item needs four weeks of its own history before the
/// recent-vs-prior comparison can place it in a top band, so each item's history is clipped to
/// the days since it was catalogued.
/// </para>
///
/// <para>
/// The classification and the reorder suggestion are <see cref="DemandForecastPolicy"/>. This class
/// only assembles the evidence and the ranking, and owns the JIT floor that rides on it. On-hand
/// stock is the sum over the branch's live batches. The at-cost value sums only the batches that
/// still hold stock.
/// </para>
/// </summary>
public sealed class DemandForecastReader
{
    /// <summary>One item per row: identity, the reorder terms, and the captured on-hand value.</summary>
    internal const string CatalogueSql = """
        SELECT i.id, i.sku, i.name_ar, i.base_unit_code, i.units_per_pack,
               i.reorder_level_base, i.reorder_qty_base, i.created_at_utc,
               COALESCE((SELECT SUM(b.qty_on_hand_base) FROM item_batches b
                          WHERE b.item_id = i.id AND b.branch_id = @branch
                            AND b.is_deleted = 0), 0),
               COALESCE((SELECT SUM(b.qty_on_hand_base * b.purchase_price) FROM item_batches b
                          WHERE b.item_id = i.id AND b.branch_id = @branch
                            AND b.is_deleted = 0 AND b.qty_on_hand_base > 0), 0)
          FROM items i
         WHERE i.is_deleted = 0 AND i.is_active = 1
         ORDER BY i.id;
        """;

    /// <summary>The day ledger: net on-hand movement, the sold quantity, and the number of sales behind it.</summary>
    internal const string DailyLedgerSql = """
        SELECT sm.item_id, sm.business_date,
               SUM(sm.qty_delta),
               SUM(CASE WHEN sm.movement_type = 'SaleOut' THEN -sm.qty_delta ELSE 0 END),
               COUNT(DISTINCT CASE WHEN sm.movement_type = 'SaleOut' THEN sm.source_doc_id END)
          FROM stock_movements sm
         WHERE sm.branch_id = @branch
           AND sm.business_date BETWEEN @from AND @to
         GROUP BY sm.item_id, sm.business_date
         ORDER BY sm.item_id, sm.business_date;
        """;

    /// <summary>Realized contribution (revenue minus cost of sales) per item over the recent four weeks.</summary>
    internal const string SaleWindowSql = """
        SELECT sl.item_id, SUM(sl.line_total_amount), SUM(sl.qty_base * sl.unit_cost_snapshot)
          FROM sales s
          JOIN sale_lines sl ON sl.sale_id = s.id
         WHERE s.branch_id = @branch
           AND s.business_date BETWEEN @from AND @to
           AND s.status NOT IN ('Parked','Voided')
         GROUP BY sl.item_id;
        """;

    private readonly IMainDbConnectionSource _connections;
    private readonly IClock _clock;

    public DemandForecastReader(IMainDbConnectionSource connections, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(clock);
        _connections = connections;
        _clock = clock;
    }

    /// <summary>
    /// Every active item with its forecast, ranked for the buyer. Items that have run dry while
    /// still selling come first, then the rest by fewest days of cover, then by Arabic name.
    /// </summary>
    /// <remarks>
    /// The window, the business day and the branch identity all come from the device's records at
    /// the instant of the read, so a read that straddles local midnight reports one coherent day.
    /// </remarks>
    public async Task<DemandForecastReport> ReadThisBranchAsync(CancellationToken cancellationToken = default)
    {
        // Opening the connection, reading the branch and tenant settings, and building the
        // calendar all happen on one connection, so the business day and the window come from one
        // set of settings.
        var connection = _connections.OpenRead();
        await using var connectionScope = connection.ConfigureAwait(false);
        var branchId = await SaleContextReader.ReadThisBranchAsync(connection, cancellationToken)
                                              .ConfigureAwait(false);
        var settings = await SaleContextReader.ReadTenantAsync(connection, cancellationToken).ConfigureAwait(false);
        var calendar = new BusinessCalendar(_clock, settings.TimeZoneId, settings.DayCutoffMinutes);
        return await ReadOverAsync(connection, branchId, calendar, cancellationToken).ConfigureAwait(false);
    }

    private async Task<DemandForecastReport> ReadOverAsync(
        SqliteConnection connection,
        Guid branchId,
        BusinessCalendar calendar,
        CancellationToken cancellationToken)
    {
        // The window ends on the current business day under the tenant's time zone and day cutoff,
        // which may differ from the UTC date.
        var toDay        = calendar.BusinessDate();
        var to           = ParseDay(toDay);
        // A 60-day window including today, so from is to minus 59.
        var from         = to.AddDays(-59);
        var recentFrom   = to.AddDays(-27);                 // the newest 28 of the 60 days
        // priorFrom is to minus 55, so the prior band ends on the day before recentFrom.
        var priorFrom    = recentFrom.AddDays(-28);

        var catalogue = await ReadCatalogueAsync(connection, branchId, cancellationToken).ConfigureAwait(false);
        var ledger    = await ReadLedgerAsync(connection, branchId, Format(from), toDay, cancellationToken).ConfigureAwait(false);
        var profit    = await ReadProfitAsync(connection, branchId, Format(recentFrom), toDay, cancellationToken).ConfigureAwait(false);

        var drafts = new List<Draft>();
        foreach (var row in catalogue)
        {
            // An item with no stock movements in the window leaves days null, and EvidenceFor
            // treats that as an empty ledger.
            ledger.TryGetValue(row.ItemId, out var days);
            // An item with no counted sale in the recent 28 days gets zero contribution, not a
            // missing value.
            var recentProfit = profit.TryGetValue(row.ItemId, out var amount) ? amount : 0L;
            var evidence = EvidenceFor(row, days, calendar, from, to, recentFrom, priorFrom, recentProfitMilli: recentProfit);
            drafts.Add(new Draft(row, evidence));
        }

        return new DemandForecastReport(Format(from), toDay, Rank(drafts));
    }

    /// <summary>
    /// Reconstructs the item's stock history from its per-day net movement, walking from the
    /// newest day backwards. The stock before a day is what remains once that day's net delta is
    /// undone, and a day the ledger holds nothing for is unchanged ground.
    /// <para>
    /// A sale the ledger does not hold is not fabricated back in.
    /// </para>
    /// The item's <see cref="DemandEvidence.HistoryDays"/> counts the calendar days from the
    /// business day it was catalogued to the window's end, never more than the sixty-day window.
    /// </summary>
    private static DemandEvidence EvidenceFor(
        CatalogueRow item,
        List<LedgerDay>? days,
        BusinessCalendar calendar,
        DateOnly from,
        DateOnly to,
        DateOnly recentFrom,
        DateOnly priorFrom,
        long recentProfitMilli)
    {
        var byDay = new Dictionary<DateOnly, LedgerDay>();
        if (days is not null)
        {
            foreach (var d in days)
            {
                byDay[d.Date] = d;
            }
        }

        // Every tally starts at zero; closedDays counts the days the item was in stock or sold.
        var closedDays = 0;
        var soldBase = 0L;
        var recentSoldBase = 0L;
        var priorSoldBase = 0L;
        var recentSaleEvents = 0;

        // One running figure is enough: walking the day backwards, the stock before the day
        // is what remains of the current stock once this day's net delta is undone — so the
        // in-stock test needs no stock-on-date lookup of its own.
        var stock = item.OnHandBase;
        // Walks from the newest day back to the oldest, so stock starts as today's on-hand and
        // each step undoes one day's net delta. Walking forward would need the stock on the first
        // day, which nothing here reads.
        for (var day = to; day >= from; day = day.AddDays(-1))
        {
            // A day with no ledger row is the default LedgerDay, all zeros, so the stock carries
            // over unchanged and no sale is added.
            var ledger = byDay.TryGetValue(day, out var found) ? found : default;
            // The stock held before this day's movements. For example, 12 on hand with a net delta
            // of -5 means 17 were held before the day.
            var before = stock - ledger.NetDelta;
            // A day counts if the item started it in stock, or if it sold that day even from zero,
            // such as a receipt and sale on the same day.
            if (before > 0 || ledger.SoldBase > 0)
            {
                closedDays++;
            }

            soldBase += ledger.SoldBase;
            // The recent band is the newest 28 days and the prior band is the 28 days before it.
            // The oldest 4 days of the 60 count only toward soldBase.
            if (day >= recentFrom)
            {
                recentSoldBase += ledger.SoldBase;
                recentSaleEvents += ledger.SaleEvents;
            }
            else if (day >= priorFrom)
            {
                priorSoldBase += ledger.SoldBase;
            }

            stock = before;
        }

        // The item's history starts on the business day it was catalogued.
        var firstSeen = ParseDay(calendar.BusinessDateOf(item.CreatedAtUtc));
        // Clamped to 0..60 days. A creation time that maps past the window's end gives 0, and an
        // item older than the window gives 60.
        var history = Math.Clamp(to.DayNumber - firstSeen.DayNumber + 1, 0, 60);

        return new DemandEvidence(history, closedDays, soldBase, recentSoldBase, priorSoldBase,
                                  recentSaleEvents, recentProfitMilli);
    }

    /// <summary>
    /// Classifies every draft, attaches its reorder suggestion and JIT floor, and orders the rows
    /// for display with <see cref="CompareRows"/>.
    /// </summary>
    private static List<ForecastItemRow> Rank(List<Draft> drafts)
    {
        // Only items that sold in the recent four weeks and have four weeks of their own history
        // can reach the top bands.
        var selling = new List<Draft>();
        foreach (var draft in drafts)
        {
            // Only these items are ranked for the top bands. Other items are still classified and
            // reported, but they never appear in either band set.
            if (draft.Evidence.RecentSoldBase > 0 && draft.Evidence.HistoryDays >= 28)
            {
                selling.Add(draft);
            }
        }

        // Both bands are drawn from the same selling set. An item can sit in both, either one, or
        // neither.
        var topByMargin = TopBand(selling, d => d.Evidence.RecentGrossProfitMilli);
        var topByVolume = TopBand(selling, d => d.Evidence.RecentSoldBase);

        var rows = new List<ForecastItemRow>();
        foreach (var draft in drafts)
        {
            var e = draft.Evidence;
            var cls = DemandForecastPolicy.Classify(e, topByMargin.Contains(draft.Item.ItemId), topByVolume.Contains(draft.Item.ItemId));
            var (floor, horizon, dontReorder) = FloorFor(cls, e);

            rows.Add(new ForecastItemRow(
                draft.Item.ItemId,
                draft.Item.Sku,
                draft.Item.NameAr,
                draft.Item.BaseUnitCode,
                draft.Item.UnitsPerPack,
                draft.Item.OnHandBase,
                draft.Item.ValueAtCostMilli,
                draft.Item.ReorderLevelBase,
                e,
                cls,
                DemandForecastPolicy.MomentumOf(e),
                DemandForecastPolicy.Suggest(
                    draft.Item.OnHandBase,
                    e.SoldBase,
                    e.AvailableDays,
                    draft.Item.UnitsPerPack,
                    draft.Item.ReorderQtyBase),
                floor,
                horizon,
                dontReorder));
        }

        rows.Sort(CompareRows);
        return rows;
    }

    /// <summary>
    /// The JIT floor rides on the class: only the leading class earns one. An item with four weeks
    /// of its own history gets its available days, the sixty-day horizon and the don't-reorder
    /// flag. A younger line gets its history days and a 28-day horizon without the flag.
    /// </summary>
    private static (int Floor, int Horizon, bool DontReorder) FloorFor(DemandClass klass, DemandEvidence evidence)
    {
        // Every class except the default enum value returns a zero floor, no horizon and no flag.
        // The enum's default member is the only one that earns a floor.
        if (klass != default(DemandClass))
        {
            return (0, 0, false);
        }

        if (evidence.HistoryDays >= 28)
        {
            return (evidence.AvailableDays, 60, true);
        }

        return (evidence.HistoryDays, 28, false);
    }

    /// <summary>
    /// The out-of-stock-after-selling band first, then ascending days of cover. A row with no
    /// suggestion sorts after every row that has one, and equal cover falls back to the Arabic name.
    /// </summary>
    private static int CompareRows(ForecastItemRow left, ForecastItemRow right)
    {
        // Arguments are reversed so that true sorts before false, which puts
        // out-of-stock-with-sales rows first.
        var byRunout = right.IsOutOfStockWithSales.CompareTo(left.IsOutOfStockWithSales);
        if (byRunout != 0)
        {
            return byRunout;
        }

        // A row without a reorder suggestion takes int.MaxValue as its cover, so it sorts after
        // every row that has one.
        var leftCover   = left.Reorder  is { } leftSuggestion ? leftSuggestion.DaysOfCover
                                                               : int.MaxValue;
        var rightCover  = right.Reorder is { } rightSuggestion ? rightSuggestion.DaysOfCover
                                                               : int.MaxValue;
        if (leftCover != rightCover)
        {
            return leftCover.CompareTo(rightCover);
        }

        // Ordinal comparison keeps the order the same whatever the device culture. It is not a
        // linguistic order for Arabic.
        return string.CompareOrdinal(left.NameAr, right.NameAr);
    }

    /// <summary>
    /// The top-20% band over the selling set. It has ⌈n×0.2⌉ seats, at least one, and only items
    /// whose measure is positive take a seat.
    /// </summary>
    private static HashSet<Guid> TopBand(List<Draft> selling, Func<Draft, long> measure)
    {
        var band = new HashSet<Guid>();
        if (selling.Count == 0)
        {
            return band;
        }

        // Ordered copy, highest first, stable on ties (the item id is the final differentiator).
        var sorted = selling.ToList();
        // The item id breaks ties, so equal measures give the same band on every read.
        sorted.Sort((left, right) =>
        {
            var byMeasure = measure(right).CompareTo(measure(left));
            return byMeasure != 0 ? byMeasure : left.Item.ItemId.CompareTo(right.Item.ItemId);
        });

        // Integer ceiling of 20%. For 7 items, (140+99)/100 = 2 seats. For 1 item, (20+99)/100 = 1
        // seat.
        var seats = Math.Max(1, (sorted.Count * 20 + 99) / 100);    // ceil(count * 0.2), at least one
        for (var i = 0; i < seats && i < sorted.Count; i++)
        {
            // The list is sorted in descending order, so once one measure is zero or negative,
            // every later one is too. Seats may then stay empty.
            if (measure(sorted[i]) <= 0)
            {
                break;                                              // boundary: no more to win below here
            }

            band.Add(sorted[i].Item.ItemId);
        }

        return band;
    }

    private static async Task<List<CatalogueRow>> ReadCatalogueAsync(
        SqliteConnection connection,
        Guid branchId,
        CancellationToken cancellationToken)
    {
        var rows = new List<CatalogueRow>();
        var command = connection.CreateCommand();
        // The command is disposed when this block ends. The reader is disposed inside it, before
        // the command.
        await using (command.ConfigureAwait(false))
        {
            command.CommandText = CatalogueSql;
            command.Parameters.Add(Blob("@branch", branchId));

            var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using var readerScope = reader.ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                rows.Add(new CatalogueRow(
                    GuidBigEndian.FromBytes((byte[])reader[0]),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetInt64(4),
                    reader.GetInt64(5),
                    reader.GetInt64(6),
                    reader.GetInt64(7),
                    reader.GetInt64(8),
                    reader.GetInt64(9)));
            }
        }

        return rows;
    }

    private static async Task<Dictionary<Guid, List<LedgerDay>>> ReadLedgerAsync(
        SqliteConnection connection,
        Guid branchId,
        string from,
        string to,
        CancellationToken cancellationToken)
    {
        var byItem = new Dictionary<Guid, List<LedgerDay>>();
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.CommandText = DailyLedgerSql;
            command.Parameters.Add(Blob("@branch", branchId));
            command.Parameters.Add(new SqliteParameter("@from", from));
            command.Parameters.Add(new SqliteParameter("@to", to));

            var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using var readerScope = reader.ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var itemId = GuidBigEndian.FromBytes((byte[])reader[0]);
                // Rows arrive ordered by item and then date, so each item's list is built in
                // ascending date order.
                if (!byItem.TryGetValue(itemId, out var days))
                {
                    days = [];
                    byItem[itemId] = days;
                }

                days.Add(new LedgerDay(
                    ParseDay(reader.GetString(1)),
                    NetDelta: reader.GetInt64(2),
                    SoldBase: reader.GetInt64(3),
                    SaleEvents: (int)reader.GetInt64(4)));
            }
        }

        return byItem;
    }

    private static async Task<Dictionary<Guid, long>> ReadProfitAsync(
        SqliteConnection connection,
        Guid branchId,
        string from,
        string to,
        CancellationToken cancellationToken)
    {
        var byItem = new Dictionary<Guid, long>();
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.CommandText = SaleWindowSql;
            command.Parameters.Add(Blob("@branch", branchId));
            command.Parameters.Add(new SqliteParameter("@from", from));
            command.Parameters.Add(new SqliteParameter("@to", to));

            var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using var readerScope = reader.ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var itemId = GuidBigEndian.FromBytes((byte[])reader[0]);
                // Sale-line revenue minus quantity times the cost snapshot. Parked and voided
                // sales are excluded in the SQL.
                byItem[itemId] = reader.GetInt64(1) - reader.GetInt64(2);
            }
        }

        return byItem;
    }

    private static SqliteParameter Blob(string name, Guid value) =>
        new(name, SqliteType.Blob) { Value = GuidBigEndian.ToBytes(value) };

    /// <summary>
    /// Business dates are stored as invariant yyyy-MM-dd text. This same string compares correctly
    /// in the SQL BETWEEN range.
    /// </summary>
    private static DateOnly ParseDay(string businessDate) =>
        DateOnly.ParseExact(businessDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    private static string Format(DateOnly day) => day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    private sealed record CatalogueRow(
        Guid ItemId,
        string Sku,
        string NameAr,
        string BaseUnitCode,
        long UnitsPerPack,
        long ReorderLevelBase,
        long ReorderQtyBase,
        long CreatedAtUtc,
        long OnHandBase,
        long ValueAtCostMilli);

    private readonly record struct LedgerDay(
        DateOnly Date,
        long NetDelta,
        long SoldBase,
        int SaleEvents);

    private readonly record struct Draft(CatalogueRow Item, DemandEvidence Evidence);
}
