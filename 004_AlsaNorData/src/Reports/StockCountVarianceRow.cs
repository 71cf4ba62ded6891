namespace AlsaNor.Data.Reports;

/// <summary>
/// One line of an approved count's ledger postings (<b>شاشة التقارير</b>): the batch
/// counted in <c>BatchNo</c> (NULL for an UNTRACKED item), the three quantities the
/// count moved ON HAND by — <c>SystemQtyBase</c> → <c>CountedQtyBase</c> →
/// <c>VarianceQtyBase</c> (= count after − before) — and the variance's value
/// <c>VarianceValueMinor</c> (positive: the on-hand gain the count-approved journal
/// debited to inventory; negative: the loss it credited). The counting actor rides along:
/// the opener of the cash shift holding the count journal. The direction is the movement
/// type — <c>ADJUST</c> is a count UP, <c>SHRINK</c> a count DOWN.
/// </summary>
/// <param name="MovementId">The approved count movement this line was posted under.</param>
/// <param name="BusinessDate">The count session's business day (<c>yyyy-MM-dd</c>).</param>
/// <param name="SessionId">The session whose submitted image these lines were.</param>
/// <param name="CountNumber">The count's own serial.</param>
/// <param name="ScopeType">The movement's location kind.</param>
/// <param name="ScopeLocationCode">The warehouse code (NULL when ScopeType is SECTION).</param>
/// <param name="ItemId">The item.</param>
/// <param name="ItemNameAr">Its Arabic name.</param>
/// <param name="SectionId">The section the line belongs to (NULL when it has none).</param>
/// <param name="SectionNameAr">That section's Arabic name.</param>
/// <param name="ItemBatchId">The batch this QTY movement moved ON HAND.</param>
/// <param name="BatchNo">Its batch number (NULL for an item with no batch number).</param>
/// <param name="SystemQtyBase">The batch's on-hand quantity in BASE units before the count.</param>
/// <param name="CountedQtyBase">The absolute balance the count established, in BASE units.</param>
/// <param name="VarianceQtyBase">The count's gain or loss in BASE
/// units (<c>CountedQtyBase</c> − <c>SystemQtyBase</c>).</param>
/// <param name="UnitCostMilli">Cost per base unit in milli-Egyptian-pounds
/// (0 when there is no cost basis).</param>
/// <param name="VarianceValueMinor">The variance's value in piasters: the inventory
/// journal's net debit (positive) or credit (negative) for this line.</param>
/// <param name="CountedByUserId">The opener of the cash shift holding the count journal
/// (NULL when there is none).</param>
/// <param name="CountedByNameAr">That opener's Arabic name;
/// NULL for <c>CountedByUserId</c> = NULL.</param>
/// <param name="CountedAtUtc">The count movement's <c>CreatedAt</c> epoch-ms.</param>
/// <param name="CashSessionId">The cash shift holding the count journal (NULL for a
/// lines-only session).</param>
/// <param name="CashSessionNumber">That shift's business-scoped number (NULL alongside it).</param>
public sealed record StockCountVarianceRow(
    Guid MovementId,
    string BusinessDate,
    Guid SessionId,
    string CountNumber,
    string ScopeType,
    string? ScopeLocationCode,
    Guid ItemId,
    string ItemNameAr,
    Guid? SectionId,
    string SectionNameAr,
    Guid ItemBatchId,
    string? BatchNo,
    long SystemQtyBase,
    long CountedQtyBase,
    long VarianceQtyBase,
    long UnitCostMilli,
    long VarianceValueMinor,
    Guid? CountedByUserId,
    string? CountedByNameAr,
    long CountedAtUtc,
    Guid? CashSessionId,
    string? CashSessionNumber);
