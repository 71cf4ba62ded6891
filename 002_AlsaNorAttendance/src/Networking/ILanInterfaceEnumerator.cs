/*
 * Returns the network interfaces found at call time as snapshots.
 */
namespace AlsaNor.Attendance.Networking;

public interface ILanInterfaceEnumerator
{
    IReadOnlyList<NetworkInterfaceSnapshot> Enumerate();
}
