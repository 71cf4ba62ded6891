/*
 * Supplies the device's keys, creating them on first request when absent.
 */
namespace AlsaNor.Attendance.Keys;

public interface IDeviceKeyStore
{
    DeviceKeys GetOrCreate();
}
