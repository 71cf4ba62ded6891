/*
 * Signals network address changes through an event; every implementation is also disposable.
 */
namespace AlsaNor.Attendance.Networking;

public interface INetworkChangeSource : IDisposable
{
    event EventHandler? AddressChanged;
}
