namespace AlsaNor.Data.Reports;

/// <summary>
/// One horizon row: a non-deleted, positive-on-hand <c>item_batches</c> row on this branch
/// whose <c>expiry_date</c> is on/before today+<see cref="ExpiryHorizonReader.HorizonDays"/>.
/// <paramref name="DaysUntilExpiry"/> is negative for an already-expired batch (distinctly
/// displayed); <paramref name="ValueAtCostMilli"/> = on-hand × its frozen per-unit cost
/// (milli-fils, overflow-checked): exactly the two
/// quantities a responsible pharmacist acts on, and UNIT-CORRECT: <paramref name="QtyOnHandBase"/>
/// is base units.
/// </summary>
public sealed record ExpiringBatchRow(
    Guid ItemBatchId,
    Guid ItemId,
    string ItemNameAr,
    string BatchNo,
    string ExpiryDate,
    string Status,
    int DaysUntilExpiry,
    long QtyOnHandBase,
    long UnitCostMilli,
    long ValueAtCostMilli);

/// <summary>
/// The one stock-warning report — ACTIVE STOCK that is
/// expired or expiring soon, <b>by branch only</b> (stock has NO cashier dimension, TP-22 —
/// the user never enters this reader). Four buckets: already expired /
/// expires ≤30 / expires ≤60 / <paramref name="Within90"/> (beyond 60 up to the effective
/// <paramref name="HorizonDays"/>), each nearest-first. On-hand EXCLUDES deleted rows and
/// zero-qty rows (nothing to warn about).
/// </summary>
public sealed record ExpiryHorizonReport(
    string Today,
    IReadOnlyList<ExpiringBatchRow> AlreadyExpired,
    IReadOnlyList<ExpiringBatchRow> Within30,
    IReadOnlyList<ExpiringBatchRow> Within60,
    IReadOnlyList<ExpiringBatchRow> Within90,
    int HorizonDays = ExpiryHorizonReader.HorizonDays);
