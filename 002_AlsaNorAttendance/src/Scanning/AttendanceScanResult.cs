namespace AlsaNor.Attendance.Scanning;

/// <summary>
/// The device-signed answer to a scan: <see cref="Signature"/> is this device's ECDSA P-256
/// signature (IEEE P1363) over the UTF-8 bytes of <see cref="CanonicalPayload"/>, checkable against
/// <see cref="DevicePublicKeySpki"/>.
/// </summary>
public sealed record AttendanceScanResult(
    AttendanceScanOutcome Outcome,
    uint Slot,
    long RespondedAtUnixMs,
    string CanonicalPayload,
    byte[] Signature,
    byte[] DevicePublicKeySpki);
