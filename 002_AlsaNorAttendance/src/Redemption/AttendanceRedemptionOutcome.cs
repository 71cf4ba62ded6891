/*
 * The two redemption results: redeemed now, or already used.
 */
namespace AlsaNor.Attendance.Redemption;

public enum AttendanceRedemptionOutcome
{
    Redeemed,
    AlreadyUsed
}
