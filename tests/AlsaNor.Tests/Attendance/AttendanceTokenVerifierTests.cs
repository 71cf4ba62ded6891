/*
 * Checks that the verifier names each way a kiosk token can be wrong. Each case builds a token
 * from the rig's identity, key id and current slot, changes exactly one part, signs it and reads
 * back the outcome.
 */
using Microsoft.Extensions.DependencyInjection;
using AlsaNor.Attendance.Hosting;
using AlsaNor.Attendance.Keys;
using AlsaNor.Attendance.Tokens;
using AlsaNor.Core.Attendance;

namespace AlsaNor.Tests.Attendance;

public sealed class AttendanceTokenVerifierTests
{
    /// <summary>
    /// Each variant changes one field: the signing key, the key id, the tenant, the device or the
    /// slot.
    /// </summary>
    public static TheoryData<string, AttendanceVerificationOutcome> Cases => new()
    {
        { "valid", AttendanceVerificationOutcome.Valid },
        { "other key", AttendanceVerificationOutcome.InvalidSignatureOrFormat },
        { "other kid", AttendanceVerificationOutcome.UnknownKid },
        { "other tenant", AttendanceVerificationOutcome.IdentityMismatch },
        { "other device", AttendanceVerificationOutcome.IdentityMismatch },
        { "next slot", AttendanceVerificationOutcome.SlotInFuture },
        { "too old", AttendanceVerificationOutcome.SlotTooOld },
    };

    [Theory]
    [MemberData(nameof(Cases))]
    public async Task Verify_names_what_is_wrong_with_a_token(string variant, AttendanceVerificationOutcome expected)
    {
        await using var rig = new AttendanceRig();
        DeviceKeys keys = rig.Keys;
        AttendanceIdentity identity = rig.Services.GetRequiredService<AttendanceLanOptions>().Identity;
        uint slot = QrTokenV1.SlotFor(rig.Clock.Now);
        // The "other key" case signs with a key of the right length that is not the device's QR
        // key.
        byte[] key = variant == "other key" ? new byte[DeviceKeys.QrKeyLength] : keys.QrKey;
        QrTokenV1 token = QrTokenV1.Create(
            QrTokenV1.FlagLanPresent,
            variant == "other tenant" ? identity.TenantSid + 1 : identity.TenantSid,
            variant == "other device" ? (ushort)(identity.DeviceSid + 1) : identity.DeviceSid,
            variant == "other kid" ? (byte)(keys.Kid + 1) : keys.Kid,
            variant switch { "next slot" => slot + 1, "too old" => slot - AttendanceTokenVerifier.MaxSlotAge - 1, _ => slot },
            nonce: 7,
            lanIpv4: 0x7F000001,
            lanPort: AttendanceLanOptions.DefaultPort);

        AttendanceVerificationResult result = rig.Services.GetRequiredService<AttendanceTokenVerifier>().Verify(token.Encode(key), keys);

        Assert.Equal(expected, result.Outcome);
        // IsValid is true only when the outcome is Valid.
        Assert.Equal(expected == AttendanceVerificationOutcome.Valid, result.IsValid);
    }
}
