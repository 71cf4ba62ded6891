using System.Security.Cryptography;
using AlsaNor.Attendance.Hosting;
using AlsaNor.Attendance.Keys;
using AlsaNor.Attendance.Networking;
using AlsaNor.Core.Attendance;
using AlsaNor.Core.Time;

namespace AlsaNor.Attendance.Tokens;

/// <summary>
/// Mints the kiosk's token for the current 15-second slot, signed with the device QR key and
/// carrying the LAN address and port phones reach the check-in page on.
/// </summary>
public sealed class QrTokenIssuer
{
    private const long SlotMs = QrTokenV1.SlotSeconds * 1000L;

    private readonly AttendanceLanOptions _options;
    private readonly ILanEndpointProvider _lan;
    private readonly IClock _clock;

    public QrTokenIssuer(AttendanceLanOptions options, ILanEndpointProvider lan, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(lan);
        ArgumentNullException.ThrowIfNull(clock);
        _options = options;
        _lan = lan;
        _clock = clock;
    }

    /// <summary>Milliseconds from <paramref name="nowMs"/> to the start of the next slot (1..15000).</summary>
    public static long MillisecondsUntilNextSlotBoundary(long nowMs) => SlotMs - (nowMs % SlotMs);

    public IssuedAttendanceQr Issue(DeviceKeys keys, int port)
    {
        ArgumentNullException.ThrowIfNull(keys);

        uint ipv4 = _lan.Current.Ipv4;
        bool hasLan = ipv4 != IpAddressCodec.NoAddress;
        QrTokenV1 token = QrTokenV1.Create(
            hasLan ? QrTokenV1.FlagLanPresent : (byte)0,
            _options.Identity.TenantSid,
            _options.Identity.DeviceSid,
            keys.Kid,
            QrTokenV1.SlotFor(_clock.UnixMillisecondsUtc()),
            BitConverter.ToUInt32(RandomNumberGenerator.GetBytes(4)),
            ipv4,
            checked((ushort)port));
        string text = token.Encode(keys.QrKey);

        string? url = hasLan
            ? $"http://{IpAddressCodec.ToIPAddress(ipv4)}:{port}/a?t={Uri.EscapeDataString(text)}"
            : null;
        return new IssuedAttendanceQr(text, url);
    }
}
