namespace AlsaNor.Core.Sync.Wire;

/// <summary>
/// Predecessor identity for chain continuity validation during re-enrolment.
/// Phone-B's chain must be a continuation of the predecessor's chain
/// (same head, or fast-forward, or inherited mapping).
/// </summary>
public sealed record ChainPredecessor(
    string ChainDeviceId,
    long LastDeviceSeq,
    string LastRowHash);

/// <summary>
/// Dedicated HMAC-SHA256 key the receptionist's phone holds for minting per-member
/// attendance QR tokens. KeyId is 'qk_'-prefixed (e.g. 'qk_{uuid7}').
/// </summary>
public sealed record AttendanceQrKey(
    string KeyId,
    string Alg,
    string SecretWrappedB64,
    string CreatedAt);

/// <summary>
/// LAN endpoint information registered at enrolment.
/// </summary>
public sealed record LanEndpoint(
    string DnsName,
    int Port,
    string CertSpkiSha256B64);

/// <summary>
/// Enrolment request body per protocol v1.10 §5.1.
/// </summary>
public sealed record EnrolRequest(
    string EnrolmentTicket,
    EnrolDevice Device,
    string? ReEnrolledFrom = null,
    ChainPredecessor? Predecessor = null,
    AttendanceQrKey? AttendanceQrKey = null,
    LanEndpoint? LanEndpoint = null);
