namespace AlsaNor.Attendance.Scanning;

/// <summary>The spelling of each <see cref="AttendanceScanOutcome"/> in the scan endpoint's JSON.</summary>
public static class AttendanceScanOutcomeWireFormat
{
    public static string ToWireValue(AttendanceScanOutcome outcome) => outcome switch
    {
        AttendanceScanOutcome.Success => "success",
        AttendanceScanOutcome.Expired => "expired",
        AttendanceScanOutcome.AlreadyUsed => "already_used",
        _ => throw new ArgumentOutOfRangeException(nameof(outcome), outcome, "Unhandled scan outcome."),
    };
}
