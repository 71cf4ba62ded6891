using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sync;

namespace AlsaNor.Desktop.Services;

/// <summary>
/// The WPF host's production <see cref="IDeviceFacts"/>: what a till reports about itself — its stable
/// machine fingerprint, the running binaries' version, how the install and the data root were scoped,
/// and a monotonic clock that is not affected by a wall-clock correction.
/// </summary>
/// <remarks>
/// <para>
/// Every one of these values is a platform fact — the registry's <c>MachineGuid</c>, the tick counter,
/// the install location — which is why this type sits in the host. <see cref="DataRootIdAsync"/> and
/// <see cref="LocalRowCountsAsync"/> are plain SQLite reads over the till's own
/// <see cref="IMainDbConnectionSource"/>.
/// </para>
/// <para>
/// A <c>null</c> or zero-length <c>sync_gate.db_instance_id</c> means the database was not created by
/// the bootstrap; <see cref="DataRootIdAsync"/> throws rather than inventing an identity for it.
/// </para>
/// </remarks>
public sealed class WindowsDeviceFacts : IDeviceFacts
{
    /// <summary>
    /// The namespace the machine fingerprint's input is keyed under, so a future change to how a
    /// fingerprint is derived is a deliberate, visible decision rather than a silent one.
    /// </summary>
    public const string FingerprintDomain = "alsanor-fp-v1";

    // The business-data tables whose row counts are reported, plus outbox_messages, the till's own
    // pending queue.
    private static readonly string[] CountedTables =
    [
        "items", "item_batches", "customers", "sales", "sale_lines", "stock_movements", "cash_sessions",
        "app_users", "outbox_messages",
    ];

    /// <summary>
    /// Reads only: every query here goes through OpenRead and nothing is written.
    /// </summary>
    private readonly IMainDbConnectionSource _reads;
    private readonly ILogger<WindowsDeviceFacts> _log;
    private readonly Lazy<string> _fingerprint;

    /// <summary>
    /// All three arguments are required; a blank data root throws as well.
    /// </summary>
    public WindowsDeviceFacts(string dataRoot, IMainDbConnectionSource reads, ILogger<WindowsDeviceFacts> log)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        ArgumentNullException.ThrowIfNull(reads);
        ArgumentNullException.ThrowIfNull(log);
        DataRoot = dataRoot;
        _reads = reads;
        _log = log;

        // Computed once per instance, on first access.
        _fingerprint = new Lazy<string>(Compute, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>
    /// Hashed on first read and then reused, so a machine renamed while the process runs keeps its
    /// earlier fingerprint until restart.
    /// </summary>
    public string MachineFingerprint => _fingerprint.Value;

    /// <summary>The entry assembly's own version, or <c>0.0.0</c> when it cannot be read.</summary>
    public string AppVersion => Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0";

    /// <summary>
    /// A display string for reporting, not parsed anywhere here.
    /// </summary>
    public string OsVersion => Environment.OSVersion.VersionString;

    /// <summary>
    /// How this running process image was deployed: per-user (under the current user's own
    /// <c>%LOCALAPPDATA%</c>) vs machine-wide (anywhere else).
    /// </summary>
    public string BinaryInstallScope => AppContext.BaseDirectory.StartsWith(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringComparison.OrdinalIgnoreCase)
        ? "per_user"
        : "machine";

    /// <summary>
    /// Fixed for the WPF host: the till's data is always machine-scoped.
    /// </summary>
    public string DataScope => "machine";

    /// <summary>
    /// The data root this till's database lives under, supplied at construction by the composition root.
    /// </summary>
    public string DataRoot { get; }

    /// <summary>
    /// Uptime, not a wall clock: monotonic since boot and not affected by changes to the machine's clock.
    /// </summary>
    public long MonotonicUptimeMs => Environment.TickCount64;

    /// <summary>
    /// The till's own store's <c>sync_gate.db_instance_id</c>, as lowercase hex.
    /// </summary>
    /// <exception cref="InvalidOperationException"><c>sync_gate.db_instance_id</c> was missing — see class remarks.</exception>
    public async Task<string> DataRootIdAsync(CancellationToken cancellationToken = default)
    {
        // Each call opens and disposes its own read connection, so the method holds no connection
        // between calls.
        using var connection = _reads.OpenRead();
        using var command = connection.CreateCommand();
        // sync_gate is expected to hold a single row with id 1.
        command.CommandText = "SELECT db_instance_id FROM sync_gate WHERE id = 1;";
        // A missing row, a SQL NULL, a non-blob value and a zero-length blob all land here and
        // throw.
        if (await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not byte[] bytes
            || bytes.Length == 0)
        {
            throw new InvalidOperationException(
                "sync_gate.db_instance_id is missing; this database was not created by the bootstrap and cannot"
                + " be enrolled without inventing an identity for it.");
        }

        // A 16-byte id becomes a 32-character lowercase hex string.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// One row per <see cref="CountedTables"/> entry that could be counted. A table whose count fails
    /// with a SQLite error (for example because it does not exist yet) is left out and logged at debug
    /// level rather than failing the whole call.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, long>> LocalRowCountsAsync(CancellationToken cancellationToken = default)
    {
        // Ordinal keys, so table names match exactly as listed in CountedTables.
        var counts = new Dictionary<string, long>(StringComparer.Ordinal);
        using var connection = _reads.OpenRead();
        foreach (var table in CountedTables)
        {
            using var command = connection.CreateCommand();
            // The name is interpolated, not bound, which holds only because it comes from the
            // fixed CountedTables list; SQL parameters cannot name a table.
            command.CommandText = $"SELECT COUNT(*) FROM {table};";
            // Only SQLite errors are caught; cancellation and any other exception still propagate.
            try
            {
                // A non-long result is reported as 0 rather than skipped.
                counts[table] = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is long count ? count : 0L;
            }
            catch (SqliteException ex)
            {
                // Only the error code is logged, at debug level, so a missing table on an older
                // database does not fill the log.
                _log.LogDebug("Row count for {Table} skipped ({Reason}).", table, ex.SqliteErrorCode);
            }
        }

        // An empty dictionary is possible when every count fails.
        return counts;
    }

    /// <remarks>
    /// The fingerprint is SHA-256 over <see cref="FingerprintDomain"/>, <see cref="Environment.MachineName"/>
    /// and the Windows <c>MachineGuid</c> (or the empty string when unreadable), joined with 0x1F and
    /// encoded as UTF-8, rendered as lowercase hex. When the <c>MachineGuid</c> cannot be read a warning
    /// is logged, since the fingerprint then depends on the machine name alone.
    /// </remarks>
    private string Compute()
    {
        // Null here means the key or value is absent, or the registry refused access.
        var machineGuid = ReadMachineGuid();
        if (machineGuid is null)
        {
            _log.LogWarning(
                "The Windows MachineGuid could not be read; this till's fingerprint falls back to its machine"
                + " name and will change if the machine is renamed.");
        }

        // The 0x1F unit separator keeps fields apart, so a machine name ending in part of the GUID
        // cannot hash the same as a different split.
        var input = string.Join(
            '\u001f',
            FingerprintDomain,
            Environment.MachineName,
            machineGuid ?? string.Empty);
        // Always 64 lowercase hex characters, whatever the inputs.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
    }

    /// <summary>
    /// Reads the install's own stable <c>MachineGuid</c> from
    /// <c>HKLM\SOFTWARE\Microsoft\Cryptography</c>. A <see cref="SecurityException"/> or
    /// <see cref="UnauthorizedAccessException"/> is treated as "unreadable" (<c>null</c> to the caller)
    /// rather than propagated.
    /// </summary>
    private static string? ReadMachineGuid()
    {
        try
        {
            // Opened read-only; a missing key yields null and so a null result, not an exception.
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography",
                writable: false);
            // A value of any type other than string is treated as unreadable.
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException)
        {
            // Any other exception propagates to the fingerprint's first reader.
            return null;
        }
    }
}
