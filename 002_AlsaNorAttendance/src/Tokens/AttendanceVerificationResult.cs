using AlsaNor.Core.Attendance;

namespace AlsaNor.Attendance.Tokens;

/// <summary>
/// What <see cref="AttendanceTokenVerifier.Verify"/> made of a scanned token. <see cref="Token"/>
/// is the parsed token when it is valid and <see langword="default"/> otherwise.
/// </summary>
public sealed record AttendanceVerificationResult(AttendanceVerificationOutcome Outcome, QrTokenV1 Token)
{
    public bool IsValid => Outcome == AttendanceVerificationOutcome.Valid;
}
