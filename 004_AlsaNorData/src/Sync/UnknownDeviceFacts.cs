/*
 * Stands in for IDeviceFacts in a process that is not a till. It reports the assembly version, OS
 * version, uptime and fixed "unknown" scopes, gives no data root and no row counts, and throws for
 * the machine fingerprint and the data-root id.
 */
namespace AlsaNor.Data.Sync;
internal sealed class UnknownDeviceFacts : IDeviceFacts
{
    private const string NotATill =
        "This process is not a till and has no machine identity. A cloud twin " +
        "must never enrol over HTTP, so IDeviceFacts.MachineFingerprint has no " +
        "honest answer here. Register a real IDeviceFacts before AddSyncClient if " +
        "this process is meant to be a device.";

    /// <summary>
    /// Falls back to "0.0.0" when the assembly carries no version.
    /// </summary>
    public string AppVersion =>
        typeof(UnknownDeviceFacts).Assembly.GetName().Version?.ToString() ?? "0.0.0";

    public string OsVersion => Environment.OSVersion.VersionString;

    public string MachineFingerprint => throw new InvalidOperationException(NotATill);

    /// <summary>
    /// TickCount64 counts milliseconds since the system started, so it only increases and is
    /// unaffected by changes to the wall clock.
    /// </summary>
    public long MonotonicUptimeMs => Environment.TickCount64;

    public string BinaryInstallScope => "unknown";

    public string DataScope => "unknown";

    public string DataRoot => string.Empty;

    /// <summary>
    /// This member is not async, so the exception is thrown when the method is called rather than
    /// delivered as a faulted task.
    /// </summary>
    public Task<string> DataRootIdAsync(CancellationToken cancellationToken = default) =>
        throw new InvalidOperationException(NotATill);

    /// <summary>
    /// Returns an empty table, since no local data is counted here.
    /// </summary>
    public Task<IReadOnlyDictionary<string, long>> LocalRowCountsAsync(
        CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyDictionary<string, long>>(
            new Dictionary<string, long>());
}
