using AlsaNor.Attendance.Hosting;
using AlsaNor.Attendance.Keys;
using AlsaNor.Core.Attendance;
using AlsaNor.Core.Time;

namespace AlsaNor.Attendance.Tokens;

/// <summary>
/// Checks a scanned kiosk token: its MAC under this device's QR key, its key id, that it names this
/// workstation's tenant and device, and that its slot is neither ahead of the clock nor older than
/// <see cref="MaxSlotAge"/> slots. Single use is not checked here: the event and redemption stores
/// refuse a token the second time.
/// </summary>
public sealed class AttendanceTokenVerifier
{
    /// <summary>
    /// Slots a token stays usable after the one it was issued in: eight 15-second slots, two
    /// minutes, long enough to pick a name and type a PIN on the page the scan opened.
    /// </summary>
    public const uint MaxSlotAge = 8;

    private readonly AttendanceLanOptions _options;
    private readonly IClock _clock;

    public AttendanceTokenVerifier(AttendanceLanOptions options, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(clock);
        _options = options;
        _clock = clock;
    }

    public AttendanceVerificationResult Verify(string tokenText, DeviceKeys keys)
    {
        ArgumentNullException.ThrowIfNull(keys);

        if (!QrTokenV1.TryParse(tokenText, keys.QrKey, out QrTokenV1 token))
            return new AttendanceVerificationResult(AttendanceVerificationOutcome.InvalidSignatureOrFormat, default);

        if (token.Kid != keys.Kid)
            return new AttendanceVerificationResult(AttendanceVerificationOutcome.UnknownKid, default);

        if (token.TenantSid != _options.Identity.TenantSid || token.DeviceSid != _options.Identity.DeviceSid)
            return new AttendanceVerificationResult(AttendanceVerificationOutcome.IdentityMismatch, default);

        uint currentSlot = QrTokenV1.SlotFor(_clock.UnixMillisecondsUtc());
        if (token.Slot > currentSlot)
            return new AttendanceVerificationResult(AttendanceVerificationOutcome.SlotInFuture, default);

        if (currentSlot - token.Slot > MaxSlotAge)
            return new AttendanceVerificationResult(AttendanceVerificationOutcome.SlotTooOld, default);

        return new AttendanceVerificationResult(AttendanceVerificationOutcome.Valid, token);
    }
}
