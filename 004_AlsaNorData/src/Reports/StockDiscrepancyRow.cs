namespace AlsaNor.Data.Reports;

/// <summary>Report 68's recorded-discrepancy section: one discrepancy line with its own stock movement.
/// `QtyDelta` is the on-hand correction; Arabic report rendering owns the wording.</summary>
public sealed record StockDiscrepancyRow(
	Guid MovementId,
	string BusinessDate,
	Guid ItemId,
	string ItemNameAr,
	Guid ItemBatchId,
	string BatchNo,
	long QtyDelta,
	string ReasonCode,
	string Notes,
	Guid AppUserId,
	Guid? ApprovedByUserId);
