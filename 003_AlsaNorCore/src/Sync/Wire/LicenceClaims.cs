namespace AlsaNor.Core.Sync.Wire;

/// <summary>
/// Signed licence assertion.
/// </summary>
public sealed record LicenceClaims(
    string TenantId,
    string Status,
    string PaidUntil,
    string LeaseUntil,
    string IssuedAt);
