using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using AlsaNor.Attendance.Keys;
using AlsaNor.Attendance.Redemption;
using AlsaNor.Attendance.Tokens;
using AlsaNor.Core.Attendance;
using AlsaNor.Core.Time;

namespace AlsaNor.Attendance.Scanning;

/// <summary>
/// Answers a phone app's scan: verifies the token, redeems it once, and signs the answer with the
/// device key so the app can prove which workstation saw it and when.
/// </summary>
public sealed class AttendanceScanService
{
    /// <summary>Versioned prefix of the signed answer, apart from the device-assertion prefixes.</summary>
    public const string PayloadPrefix = "care.attendance.v1.scan";

    private readonly AttendanceTokenVerifier _verifier;
    private readonly IDeviceKeyStore _keyStore;
    private readonly AttendanceRedemptionStore _redemptions;
    private readonly IClock _clock;

    public AttendanceScanService(
        AttendanceTokenVerifier verifier,
        IDeviceKeyStore keyStore,
        AttendanceRedemptionStore redemptions,
        IClock clock)
    {
        ArgumentNullException.ThrowIfNull(verifier);
        ArgumentNullException.ThrowIfNull(keyStore);
        ArgumentNullException.ThrowIfNull(redemptions);
        ArgumentNullException.ThrowIfNull(clock);
        _verifier = verifier;
        _keyStore = keyStore;
        _redemptions = redemptions;
        _clock = clock;
    }

    public async Task<AttendanceScanResult> ScanAsync(string tokenText, string? clientIp, CancellationToken cancellationToken = default)
    {
        DeviceKeys keys = _keyStore.GetOrCreate();
        AttendanceVerificationResult verification = _verifier.Verify(tokenText, keys);
        long now = _clock.UnixMillisecondsUtc();

        AttendanceScanOutcome outcome = AttendanceScanOutcome.Expired;
        uint slot = 0;
        if (verification.IsValid)
        {
            QrTokenV1 token = verification.Token;
            slot = token.Slot;
            AttendanceRedemptionOutcome redemption = await _redemptions
                .RedeemAsync(token, now, clientIp, cancellationToken)
                .ConfigureAwait(false);
            outcome = redemption == AttendanceRedemptionOutcome.Redeemed
                ? AttendanceScanOutcome.Success
                : AttendanceScanOutcome.AlreadyUsed;
        }

        // The token text is inside the signed bytes, so the answer cannot be replayed for another scan.
        string payload = string.Join(
            '|',
            PayloadPrefix,
            AttendanceScanOutcomeWireFormat.ToWireValue(outcome),
            tokenText,
            slot.ToString(CultureInfo.InvariantCulture),
            now.ToString(CultureInfo.InvariantCulture));
        byte[] signature = keys.SigningKey.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256);
        return new AttendanceScanResult(outcome, slot, now, payload, signature, keys.SigningPublicKeySpki);
    }
}
