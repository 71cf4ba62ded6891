namespace AlsaNor.Data.Integrity;

/// <summary>
/// One customer whose cached balance disagrees with the balance derived from the ledger.
/// <c>CachedMinor</c> is what the row holds; <c>ComputedMinor</c> is what the ledger gives. The
/// cached value is re-derived only when
/// <see cref="IntegrityAuditService.AuditCustomerBalancesAsync"/> runs with <c>correctDrift</c> set.
/// </summary>
public sealed record CustomerBalanceDrift(Guid CustomerId, long CachedMinor, long ComputedMinor)
{
    /// <summary>How far the cached figure is above the computed one.</summary>
    public long Drift => CachedMinor - ComputedMinor;
}
