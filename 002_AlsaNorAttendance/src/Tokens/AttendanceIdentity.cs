namespace AlsaNor.Attendance.Tokens;

/// <summary>
/// Who signs this workstation's QR tokens: the tenant and the device id written into every
/// <c>QrTokenV1</c>, and checked again when a token comes back.
/// </summary>
public sealed record AttendanceIdentity(uint TenantSid, ushort DeviceSid)
{
    /// <summary>A stand-alone pharmacy: tenant 1, device 1 (inside the 1..4093 device band).</summary>
    public static AttendanceIdentity Default { get; } = new(1, 1);
}
