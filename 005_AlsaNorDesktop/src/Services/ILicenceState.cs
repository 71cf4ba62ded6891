namespace AlsaNor.Desktop.Services;

/// <summary>
/// The shell's licence posture.
/// </summary>
public interface ILicenceState
{
    /// <summary>
    /// The level the till follows now, after the last host standing was applied.
    /// </summary>
    LicenceLevel Level { get; }
    /// <summary>
    /// Whether reports are locked at the current level.
    /// </summary>
    bool LocksReports { get; }
    /// <summary>
    /// Arabic text describing the current state.
    /// </summary>
    string StateAr { get; }
    /// <summary>
    /// Arabic text shown where something is locked.
    /// </summary>
    string LockedAr { get; }

    /// <summary>
    /// Re-derives the posture from the host's licence standing.
    /// </summary>
    void ApplyHostStanding(string status, long? paidUntilUnixMs);
}
