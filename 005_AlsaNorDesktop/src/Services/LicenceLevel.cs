namespace AlsaNor.Desktop.Services;

/// <summary>
/// The licence posture the till follows.
/// </summary>
public enum LicenceLevel
{
    /// <summary>
    /// Ordered from fully licensed to shut.
    /// </summary>
    Active,

    /// <summary>
    /// Still licensed, with the paid period running out.
    /// </summary>
    Ending,

    /// <summary>
    /// The paid period has passed.
    /// </summary>
    Lapsed,

    /// <summary>
    /// The licence is closed.
    /// </summary>
    Closed
}
