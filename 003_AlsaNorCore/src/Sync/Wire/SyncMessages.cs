/*
 * Immutable records for sync messages: the tenant login reply, the refresh token request and
 * reply, and the baseline manifest with its streams; they hold only data and no logic.
 */
namespace AlsaNor.Core.Sync.Wire;

// ---------------- auth --------------------

public sealed record TenantPublicKey(
    string KeyId,
    string Alg,
    string PublicKeyB64);

/// <summary>
/// The ticket expiry is held as a string, while server time is a long in Unix milliseconds.
/// </summary>
public sealed record TenantLoginResponse(
    string TenantId,
    string TenantName,
    string EnrolmentTicket,
    string EnrolmentTicketExpiresAt,
    bool OwnerApprovalRequired,
    string OwnerApprovalChannel,
    long ServerTimeUnixMs,
    TenantPublicKey TenantBackupPubkey);

public sealed record RefreshRequest(
    string RefreshToken,
    string DeviceId);

/// <summary>
/// Returns a new refresh token along with the access token, each with its own integer lifetime.
/// </summary>
public sealed record RefreshResponse(
    string AccessToken,
    int AccessTokenExpiresIn,
    string RefreshToken,
    int RefreshTokenExpiresIn,
    string DeviceStatus,
    BaselineGate Gate,
    bool RestoreRecommended,
    SyncPolicy Policy,
    long ServerTimeUnixMs);

// ---------------- baseline manifest -------

public sealed record BaselineManifest(
    int TotalChunks,
    long TotalRows,
    long TotalBytesUncompressed,
    string Sha256OfManifest,
    IReadOnlyList<BaselineStream> Streams);
