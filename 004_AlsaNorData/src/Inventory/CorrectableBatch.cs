using System;

namespace AlsaNor.Data.Inventory;

/// <summary>
/// One item-batch row as read for a batch-number correction: its identity, the
/// item it belongs to, and the key, expiry, status, quantity and cost values
/// needed to compare it with another batch or restate it.
/// </summary>
public sealed record CorrectableBatch(
    Guid ItemBatchId,
    Guid ItemId,
    string BatchNo,
    string ExpiryDate,
    string Status,
    long QtyOnHandBase,
    long UnitCostMilli);
