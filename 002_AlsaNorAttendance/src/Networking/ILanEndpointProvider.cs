/*
 * Exposes the current network interface, the candidate interfaces, a nullable manual IPv4
 * override, Refresh and a Changed event.
 */
namespace AlsaNor.Attendance.Networking;

public interface ILanEndpointProvider
{
    NetworkInterfaceSnapshot Current { get; }
    IReadOnlyList<NetworkInterfaceSnapshot> Candidates { get; }

    uint? ManualOverrideIpv4 { get; set; }

    void Refresh();
    event EventHandler? Changed;
}
