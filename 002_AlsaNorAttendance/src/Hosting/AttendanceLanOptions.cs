using AlsaNor.Attendance.Networking;
using AlsaNor.Attendance.Tokens;

namespace AlsaNor.Attendance.Hosting;

/// <summary>
/// Configuration the host passes in, plus the knobs the hosted service's own
/// port-fallback behavior reads.
/// </summary>
public sealed class AttendanceLanOptions
{
    /// <summary>
    /// The preferred LAN TCP port, tried first.
    /// </summary>
    public const int DefaultPort = 47821;

    /// <summary>
    /// Default number of further ports tried after <see cref="BasePort"/>.
    /// </summary>
    public const int DefaultFallbackPortCount = 9;

    /// <summary>
    /// Directory holding the attendance data files.
    /// </summary>
    public required string DataDirectory { get; init; }

    /// <summary>
    /// First TCP port the hosted service tries to bind before consulting
    /// <see cref="FallbackPortCount"/>. Defaults to <see cref="DefaultPort"/>.
    /// </summary>
    public int BasePort { get; init; } = DefaultPort;

    /// <summary>
    /// Ports tried after <see cref="BasePort"/> when it is already in use,
    /// bounded so startup can never loop forever.
    /// </summary>
    public int FallbackPortCount { get; init; } = DefaultFallbackPortCount;

    /// <summary>The signed QR token identity used by this workstation.</summary>
    public AttendanceIdentity Identity { get; init; } = AttendanceIdentity.Default;

    /// <summary>
    /// The address the attendance server listens on: every interface by default, so a phone on the
    /// same Wi-Fi reaches it; <see cref="System.Net.IPAddress.Loopback"/> keeps it on this machine.
    /// </summary>
    public System.Net.IPAddress ListenAddress { get; init; } = System.Net.IPAddress.Any;

    /// <summary>Seed the demo employees at startup when the employee store is empty.</summary>
    public bool SeedDemoEmployees { get; init; } = true;
}
