namespace AlsaNor.Attendance.Devices;

/// <summary>
/// One kiosk or handset an employee has enrolled for device-attested presence.
/// </summary>
/// <remarks>
/// <para>
/// <b>Device-linked as the second factor, QR as the location.</b> This record
/// proves possession of a key held by the device; it does not prove the device is
/// on-site. The QR token remains that proof, so an assertion without a fresh valid
/// QR is still refused.
/// </para>
/// <para><b>No field here carries employee free text.</b></para>
/// </remarks>
/// <param name="Id">The stable, non-guessable id the device names in its assertions.</param>
/// <param name="EmployeeId">The employee the device is enrolled for.</param>
/// <param name="PublicKeySpki">
/// The device's P-256 public key, SubjectPublicKeyInfo. Verification only ever
/// needs the public half, and holding the whole record must not hold a signing
/// key — even on an in-memory store.
/// </param>
/// <param name="DeviceLabel">
/// Short, non-identifying label the device offers ("Medication kiosk"). Free text,
/// but never an employee's own words.
/// </param>
/// <param name="Platform">"android", "ios", etc., as reported by the device.</param>
/// <param name="EnrolledAtUtcMs">When the enrolment code was accepted, Unix ms UTC.</param>
/// <param name="LastUsedAtUtcMs">The last accepted assertion, Unix ms UTC. Null until used.</param>
/// <param name="RevokedAtUtcMs">When revoked, Unix ms UTC. Null while the device may still act.</param>
/// <param name="SignatureCounter">
/// The highest signature counter this device has accepted an assertion for. The
/// device must sign a strictly greater one next time, which is what stops a
/// captured assertion being replayed.
/// </param>
public sealed record EnrolledDevice(
    Guid Id,
    Guid EmployeeId,
    byte[] PublicKeySpki,
    string DeviceLabel,
    string Platform,
    long EnrolledAtUtcMs,
    long? LastUsedAtUtcMs,
    long? RevokedAtUtcMs,
    long SignatureCounter)
{
    /// <summary>
    /// Whether the device may still sign an assertion accepted for its employee.
    /// </summary>
    public bool IsActive => RevokedAtUtcMs == null;
}
