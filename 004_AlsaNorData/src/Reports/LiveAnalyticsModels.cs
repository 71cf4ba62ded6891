namespace AlsaNor.Data.Reports;

/// <summary>
/// Sales rolled up by category for a date range — powers the "which section
/// sells the most" live-analytics panel. Unlike BuyingDemandReportService's
/// QtySoldPerDay (which only answers "how fast does this item sell"), this
/// answers "which aisle is the busiest, and by how much" — the cash desk's
/// main interest (a luxury corner vs. a volume consumer-goods aisle).
/// </summary>
/// <param name="SectionId">The sale line's recorded category — nullable: a line with no
/// category bucket (or a snapshot-only line from a sync-applied row) has no live
/// <c>Category</c> row to join. A null here never happens for a line explicitly given a
/// category, so it's safe to render as an "uncategorized" bucket instead of dropping it.</param>
/// <param name="SectionNameAr">null when <paramref name="SectionId"/> is null.</param>
/// <param name="QtySoldBase">SUM(Qty_Base) — comparable across branches/aisles sharing base units.</param>
/// <param name="NetSalesMilli">SUM(Line_Total_Milli) — net of the line's own discount,
/// across completed, non-void, business-date-in-window sales. Refunds are tracked separately
/// (a refund Sale row has negative Line_Total_Milli, see CHECK_OWNER_DAILY_REPORT_V1) and
/// intentionally NOT netted out here — a high-volume refund-heavy section still legitimately
/// "sold" before returning, which a "what sells most" panel should reflect.</param>
/// <param name="SaleCount">COUNT(DISTINCT Sale_Id) — how many individual transactions
/// included at least one line from this category.</param>
public sealed record SectionSalesRow(
    Guid? SectionId,
    string SectionNameAr,
    long QtySoldBase,
    long NetSalesMilli,
    int SaleCount);

/// <summary>
/// One item ranked by sales velocity over a chosen recent window — "fast
/// moving": how many distinct business days it sold on, and how much. More
/// actionable than raw revenue when deciding what's worth restocking and
/// filming as a TikTok hook — an item that sold on 14 of the last 14 days but
/// only twice this month is a faster mover than one that sold a lot once and
/// stopped, even with similar revenue.
/// </summary>
/// <param name="DaysSold">COUNT(DISTINCT Business_Date) across non-void, net-positive
/// sale lines in the window.</param>
public sealed record FastMovingItemRow(
    Guid ItemId,
    string Sku,
    string ItemNameAr,
    int DaysSold,
    int WindowDays,
    long QtySoldBase);

/// <summary>
/// One row per <c>SD_Branch</c> (active first, then the wider directory), with
/// that branch's live <c>Sale</c>-row totals over the requested window —
/// powers the "متاجري" (My Branches) tab's at-a-glance comparison table. Unlike
/// <see cref="HourlySalesBucket"/>/<see cref="SectionSalesRow"/> (this device
/// only), a cloud account's one local database already holds every branch's
/// replicated rows (see <c>IBranchComparisonReportService</c>), so one query
/// covers them all. A branch with zero sales in the window still appears
/// (SaleCount 0, GrossSalesMilli 0, RefundsMilli 0) — a quiet store is itself
/// a fact worth showing, not a row to hide.
/// </summary>
/// <param name="IsThisDevice">True for the one <see cref="AuthSession.BranchId"/> this
/// device is registered against — the table can highlight it ("this device").</param>
public sealed record BranchComparisonRow(
    Guid BranchId,
    string BranchCode,
    string NameAr,
    bool IsActive,
    bool IsThisDevice,
    int SaleCount,
    long GrossSalesMilli,
    long RefundsMilli)
{
    /// <summary>
    /// GrossSalesMilli - RefundsMilli — "net of refunds," the "which store is
    /// really selling" question. Mirrors <see cref="OwnerLiveSummary.NetSalesMilli"/>'s
    /// definition (Total_Amount_Milli - SUM(refund rows' Line_Total_Milli)) so a
    /// branch's number here matches what that branch's own "لوحة الليلة" card
    /// shows — a branch with no refunds ties GrossSalesMilli exactly too.
    /// </summary>
    public long NetOfRefundsMilli => checked(GrossSalesMilli - RefundsMilli);
}

/// <summary>
/// Everything the owner's live analytics view shows for a date range + velocity
/// window in one snapshot — three read-only aggregations over the same local
/// <c>Sale</c>/<c>Sale_Line</c> read model <c>OwnerLiveSummaryService</c> and
/// <c>BuyingDemandReportService</c> already query, surfaced together so the UI
/// refreshes all three panels from one round trip instead of three.
/// </summary>
/// <param name="Hourly">24 rows (hours 0–23) in order, including hours with no sales
/// (zero-filled) so the UI can draw a continuous chart without inferring gaps.</param>
/// <param name="PeakHour">null when no hour in the range had any sales at all.</param>
/// <param name="Sections">Ordered by <see cref="SectionSalesRow.NetSalesMilli"/>
/// descending — biggest-revenue aisle first.</param>
/// <param name="FastMovers">Ordered by distinct days sold descending, then qty — see
/// <see cref="FastMovingItemRow"/>.</param>
/// <param name="Branches">Every <c>SD_Branch</c> (active first, then the wider
/// directory), zero-sales rows included — see <see cref="BranchComparisonRow"/>.</param>
public sealed record LiveAnalyticsReport(
    string FromBusinessDate,
    string ToBusinessDate,
    int WindowDays,
    IReadOnlyList<HourlySalesBucket> Hourly,
    PeakHourFinding? PeakHour,
    IReadOnlyList<SectionSalesRow> Sections,
    IReadOnlyList<FastMovingItemRow> FastMovers,
    IReadOnlyList<BranchComparisonRow> Branches);
