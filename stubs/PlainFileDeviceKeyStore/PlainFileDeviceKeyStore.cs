// Stand-in for DpapiDeviceKeyStore (002_AlsaNorAttendance/src/Keys/DpapiDeviceKeyStore.cs) off Windows,
// where DPAPI (ProtectedData) does not exist. Same blob, same file handling, but the blob is stored
// unprotected: the file is only as safe as the folder it sits in. AddAttendanceLan selects it when
// the process is not running on Windows. It is compiled into AlsaNor.Attendance.

namespace AlsaNor.Attendance.Keys;

/// <summary>
/// <see cref="IDeviceKeyStore"/> over a plain key blob file (<see cref="DeviceKeys.SerializeForStorage"/>).
/// </summary>
public sealed class PlainFileDeviceKeyStore : IDeviceKeyStore
{
    private readonly string _filePath;
    private readonly Lock _gate = new();
    private DeviceKeys? _cached;

    public PlainFileDeviceKeyStore(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        _filePath = filePath;
    }

    public DeviceKeys GetOrCreate()
    {
        lock (_gate)
        {
            if (_cached is not null)
            {
                return _cached;
            }

            if (File.Exists(_filePath))
            {
                _cached = DeviceKeys.DeserializeFromStorage(File.ReadAllBytes(_filePath));
                return _cached;
            }

            var keys = DeviceKeys.Generate();
            var directory = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var tempPath = _filePath + ".tmp";
            File.WriteAllBytes(tempPath, keys.SerializeForStorage());
            File.Move(tempPath, _filePath, overwrite: true);
            _cached = keys;
            return _cached;
        }
    }
}
