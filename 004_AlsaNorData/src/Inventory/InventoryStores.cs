/*
 * Immutable records that carry the inputs for an inventory movement and for a new item batch. They
 * hold data only and get value equality from the record type.
 */
namespace AlsaNor.Data.Inventory;

/// <summary>
/// When MovementRole is omitted it defaults to "Main".
/// </summary>
public sealed record MovementRequest(
    Guid MovementId,
    Guid BranchId,
    string MovementType,
    Guid ItemId,
    Guid ItemBatchId,
    long QtyDelta,
    long UnitCostMilli,
    long UnitPriceMilli,
    string SourceDocType,
    Guid? SourceDocId,
    Guid? SourceDocLineId,
    string ReasonCode,
    string Notes,
    Guid AppUserId,
    Guid? ApprovedByUserId,
    Guid DeviceId,
    long DeviceSequence,
    long OccurredAtUtc,
    string BusinessDate,
    string MovementRole = "Main");

public sealed record NewBatch(
    Guid ItemId,
    string BatchNo,
    string ExpiryDate,
    long QtyBase,
    long PurchasePriceMilli,
    long SalePriceMilli,
    long PackSalePriceMilli,
    int UnitsPerPackSnapshot);
