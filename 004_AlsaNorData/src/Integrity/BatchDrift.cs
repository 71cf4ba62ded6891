namespace AlsaNor.Data.Integrity;

/// <summary>A batch whose cached on-hand quantity disagrees with the sum of its stock movements.</summary>
public sealed record BatchDrift(Guid ItemBatchId, long CachedQty, long ComputedQty);
