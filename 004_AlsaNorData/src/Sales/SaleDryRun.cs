using AlsaNor.Core.Inventory;
using AlsaNor.Core.Pricing;

namespace AlsaNor.Data.Sales;

/// <summary>
/// Batch/expiry preview for one sale line: what FEFO would allocate, and whether any lot is
/// near expiry. Display only — the sale's real batching happens at <c>CompleteAsync</c>;
/// this just puts the same allocation on screen before the cashier takes payment.
/// </summary>
public sealed record NearExpiryWarning(string BatchNo, string ExpiryDate, int DaysAway);

/// <summary>
/// One sale line's money math and batch allocation, computed together — allocation first
/// (can we even fulfil this line, and from which lots?), then the pure pricing math on top.
/// </summary>
public sealed record DryRunLine(
    int DraftLineNo,
    Guid ItemId,
    string ItemNameAr,
    long QtyBase,
    long GrossAmountMilli,
    long LineDiscountMinor,
    AllocationResult Allocation,
    NearExpiryWarning? NearExpiry = null,
    bool IsBelowCost = false,
    // Hint only — does NOT gate the sale (see S032 §403b / CA26: a missing prescription or
    // missing controlled-substance record asks, with a warning, but never blocks SaleCompleted).
    bool RequiresPrescription = false,
    bool IsControlled = false);

/// <summary>
/// A whole dispensing draft's money + batch plan: every line as in <see cref="DryRunLine"/>,
/// plus the sale-level math (SaleTotals / Rule 11 / Rule 12) and whether every line could be
/// batch-allocated at all.
/// </summary>
public sealed record DryRunTotals(
    IReadOnlyList<DryRunLine> Lines,
    SaleTotals Totals,
    long CashDueMinor,
    long CashRoundingStepMinor,
    bool IsComplete,
    bool IsBelowCost = false,
    ClinicalScreening? Clinical = null,
    // What the cashier is actually owed after Rule 11 rounding (a multiple of the store's
    // cash rounding step) — the NET total the POS screen must show, so it always matches what
    // payment math, receipt text/PDF and thermal print show too (S032 § N8/N9). 0 when the
    // draft is incomplete (no allocation → no total).
    long CashTotalMinor = 0);

/// <summary>
/// Clinical hint, not a block (see S032 §403b) — what this draft's medicines would ask of
/// the pharmacist: a prescription, a controlled-substance record. Matched by medicine
/// NAME (see <see cref="DispensingDraftEngine.ScreenAsync"/>) since the schema carries no
/// per-medicine clinical flags (<c>Medicine.Flags</c> is not populated from the wire).
/// </summary>
public sealed record ClinicalScreening(int ItemsScreened, int NeedPrescription, int Controlled)
{
    /// <summary>
    /// True when at least one medicine in the draft needs a prescription or is controlled. It only
    /// drives a warning to the pharmacist and never blocks the sale, because both counts are hints.
    /// Zero screened items give zero in both counts, so an empty draft has no finding. Each count
    /// stands on its own: a medicine that is both prescription-only and controlled adds to both, so
    /// their sum can be higher than ItemsScreened. Callers that want distinct medicines should not
    /// add the two counts together.
    /// </summary>
    public bool HasFinding => NeedPrescription > 0 || Controlled > 0;
}
