namespace AlsaNor.Data.Reports;

/// <summary>One movement-ledger row (base units): every movement of every
/// movement type for an item. <paramref name="UnitCostMilli"/>
/// is carried for valuation-capable categories (milli PEN per base unit);
/// it is <c>0</c> where a movement genuinely carries none.</summary>
/// <param name="MovementId">The owning movement.</param>
/// <param name="OccurredAtUtcMs">Movement time, UTC ms.</param>
/// <param name="BusinessDate">Local-midnight business day.</param>
/// <param name="MovementType">The open-string movement type.</param>
/// <param name="MovementRole">The movement's role.</param>
/// <param name="QtyDelta">Signed base-quantity delta.</param>
/// <param name="BalanceAfterBase">The running balance after the row.</param>
/// <param name="UnitCostMilli">The valuation input (milli PEN/base).</param>
/// <param name="BatchNo">The batch it moved, if any.</param>
/// <param name="ExpiryDate">That batch's expiry, if any.</param>
/// <param name="SourceDocType">The source document type, if any.</param>
/// <param name="ReasonCode">The row's reason code, if any.</param>
/// <param name="Notes">Free-text notes, if any.</param>
/// <param name="Username">The accountable operator.</param>
/// <param name="ApprovedByUsername">The paired approver (override),
/// if any.</param>
public sealed record ItemLedgerRow(
    Guid MovementId,
    long OccurredAtUtcMs,
    string BusinessDate,
    string MovementType,
    string MovementRole,
    long QtyDelta,
    long BalanceAfterBase,
    long UnitCostMilli,
    string? BatchNo,
    string? ExpiryDate,
    string? SourceDocType,
    string? ReasonCode,
    string? Notes,
    string Username,
    string? ApprovedByUsername);
