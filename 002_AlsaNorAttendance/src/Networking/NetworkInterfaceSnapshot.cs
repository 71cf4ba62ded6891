namespace AlsaNor.Attendance.Networking;

/// <summary>
/// One local network interface as read at a moment: its name and description, its first IPv4
/// address as a big-endian <see cref="uint"/> (the form <c>QrTokenV1.LanIpv4</c> carries), and
/// whether it has an IPv4 default gateway.
/// </summary>
public sealed record NetworkInterfaceSnapshot(string Name, string Description, uint Ipv4, bool HasGateway);
