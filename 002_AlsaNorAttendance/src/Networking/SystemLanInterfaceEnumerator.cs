/*
 * Builds one snapshot for each interface that is up, not loopback and has an IPv4 address. Each
 * snapshot records the interface's first IPv4 address as a number and whether it has a usable IPv4
 * gateway. Each call queries the OS afresh and returns a new list.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
namespace AlsaNor.Attendance.Networking;
/// <summary>Reads the host's operational, non-loopback IPv4 interfaces from the OS.</summary>
public sealed class SystemLanInterfaceEnumerator : ILanInterfaceEnumerator
{
    public IReadOnlyList<NetworkInterfaceSnapshot> Enumerate()
    {
        var snapshots = new List<NetworkInterfaceSnapshot>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up
                || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            {
                continue;
            }
            var properties = nic.GetIPProperties();
            // Only the first IPv4 unicast address is used, and IPv6-only interfaces are skipped.
            var ipv4 = properties.UnicastAddresses.FirstOrDefault(
                a => a.Address.AddressFamily == AddressFamily.InterNetwork);
            if (ipv4 is null)
            {
                continue;
            }
            var hasGateway = properties.GatewayAddresses.Any(
                gateway => gateway.Address.AddressFamily == AddressFamily.InterNetwork
                    && !gateway.Address.Equals(System.Net.IPAddress.Any));
            snapshots.Add(new NetworkInterfaceSnapshot(
                nic.Name, nic.Description, IpAddressCodec.ToUInt32(ipv4.Address), hasGateway));
        }
        return snapshots;
    }
}
