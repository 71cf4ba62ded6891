/*
 * Result of verifying a token: valid, or which single check failed.
 */
namespace AlsaNor.Attendance.Tokens;

public enum AttendanceVerificationOutcome
{
    Valid,
    InvalidSignatureOrFormat,
    UnknownKid,
    IdentityMismatch,
    SlotInFuture,
    SlotTooOld
}
