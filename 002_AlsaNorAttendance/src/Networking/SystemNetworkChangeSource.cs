/*
 * Re-raises the OS-wide NetworkAddressChanged event as this instance's AddressChanged, with itself
 * as the sender.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
namespace AlsaNor.Attendance.Networking;
/// <summary>Raises an event whenever the OS reports that an interface address changed.</summary>
public sealed class SystemNetworkChangeSource : INetworkChangeSource
{
    public event EventHandler? AddressChanged;

    public SystemNetworkChangeSource()
    {
        NetworkChange.NetworkAddressChanged += this.OnNetworkAddressChanged;
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        this.AddressChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        // The static event holds a reference to this instance, so until this runs the instance
        // stays reachable and keeps firing.
        NetworkChange.NetworkAddressChanged -= this.OnNetworkAddressChanged;
    }
}
