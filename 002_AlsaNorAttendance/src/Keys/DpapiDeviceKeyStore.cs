//! Location: AlsaNor/Attendance/Keys/DpapiDeviceKeyStore.cs

using System.Security.Cryptography;

namespace AlsaNor.Attendance.Keys;

/// <summary>
/// Windows implementation of <see cref="IDeviceKeyStore"/> using a DPAPI LocalMachine-scoped
/// blob, so the keys survive restarts and live only on this machine.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DpapiDeviceKeyStore : IDeviceKeyStore
{
    private readonly string _filePath;
    private readonly DataProtectionScope _scope;
    private readonly Lock _gate = new();
    private DeviceKeys? _cached;

    /// <summary>
    /// Initialises the store.
    /// </summary>
    /// <param name="filePath">Full path of the protected key blob file.</param>
    /// <param name="scope">DPAPI protection scope; LocalMachine by default (survives user changes but not a different machine).</param>
    public DpapiDeviceKeyStore(string filePath, DataProtectionScope scope = DataProtectionScope.LocalMachine)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        this._filePath = filePath;
        this._scope = scope;
    }

    public DeviceKeys GetOrCreate()
    {
        // The lock makes concurrent first calls share one load or generation, so two different key
        // sets are never created and written.
        lock (this._gate)
        {
            if (this._cached is not null)
            {
                return this._cached;
            }

            // A missing file means first run: new keys are generated and persisted. An existing
            // but unreadable file throws instead of being replaced.
            this._cached = File.Exists(this._filePath) ? this.Load() : this.GenerateAndPersist();
            return this._cached;
        }
    }

    private DeviceKeys Load()
    {
        var blob = File.ReadAllBytes(this._filePath);
        // Must use the same scope as Protect; a blob written under one scope or on another machine
        // does not unprotect here.
        var unprotected = ProtectedData.Unprotect(blob, null, this._scope);
        return DeviceKeys.DeserializeFromStorage(unprotected);
    }

    private DeviceKeys GenerateAndPersist()
    {
        var keys = DeviceKeys.Generate();
        var storageBlob = keys.SerializeForStorage();
        var protectedBlob = ProtectedData.Protect(storageBlob, null, this._scope);

        var directory = Path.GetDirectoryName(this._filePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Writes to a temporary file and then moves it over the target, so a crash mid-write
        // leaves the old file or no file rather than a partial one.
        var tempPath = this._filePath + ".tmp";
        File.WriteAllBytes(tempPath, protectedBlob);
        File.Move(tempPath, this._filePath, overwrite: true);
        return keys;
    }

    public void Dispose()
    {
        lock (this._gate)
        {
            // Disposes the cached keys; a later GetOrCreate still returns that same disposed
            // instance.
            this._cached?.Dispose();
        }
    }
}
