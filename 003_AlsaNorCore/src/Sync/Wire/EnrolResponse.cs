namespace AlsaNor.Core.Sync.Wire;

/// <summary>
/// Response body from <c>POST /v1/clinic-sync/devices/enrol</c>.
/// Mirrors the TypeSpec model <c>EnrolResponse</c> in
/// <c>src/AlsaNor.Specification/typespec.cloud/server/models/sync.tsp</c>.
/// </summary>
public sealed record EnrolResponse(
    string DeviceId,
    string TenantId,
    string? ReEnrolledFrom,
    ChainContinuation ChainContinuation,
    IReadOnlyList<string> AcceptsLegacyIdempotencyPrefixes,
    string AccessToken,
    int AccessTokenExpiresIn,
    string RefreshToken,
    int RefreshTokenExpiresIn,
    bool BaselineRequired,
    bool RestoreRecommended,
    long ServerSeq,
    long SafeSeq,
    string? Cursor,
    long ServerTimeUnixMs,
    string Hlc,
    SyncPolicy Policy);
