using System.Security.Cryptography;
using System.Text.Json;
using AlsaNor.Core.Time;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sync;
using Microsoft.Extensions.Logging;

namespace AlsaNor.Desktop.Services;

/// <summary>
/// The desktop's <see cref="ICloudCredentialStore"/>: the device's cloud credentials in one
/// DPAPI-protected file under the data root, so they survive restarts and open only on this
/// machine (LocalMachine scope).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DpapiCloudCredentialStore : ICloudCredentialStore
{
    private const string FileName = "cloud-credentials.bin";
    private readonly string _filePath;
    private readonly ILogger<DpapiCloudCredentialStore> _log;
    private readonly DataProtectionScope _scope;
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <param name="dataRoot">The installation's data root; the protected file sits in it.</param>
    /// <param name="gate">The main database's write gate (the store keeps nothing in the database).</param>
    /// <param name="reads">The main database's read connections (the store keeps nothing in the database).</param>
    /// <param name="clock">The host clock.</param>
    /// <param name="log">Where an unreadable file is reported.</param>
    /// <param name="scope">The DPAPI scope: LocalMachine on the till.</param>
    public DpapiCloudCredentialStore(
        string dataRoot,
        IMainDbWriteGate gate,
        IMainDbConnectionSource reads,
        IClock clock,
        ILogger<DpapiCloudCredentialStore> log,
        DataProtectionScope scope)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(reads);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(log);
        _filePath = Path.Combine(dataRoot, FileName);
        _log = log;
        _scope = scope;
    }

    /// <inheritdoc />
    public CloudCredentials Current { get; private set; } = CloudCredentials.None;

    /// <inheritdoc />
    public async Task<CloudCredentials> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!File.Exists(_filePath))
            {
                // Never enrolled on this data root.
                return Current = CloudCredentials.None;
            }

            var blob = await File.ReadAllBytesAsync(_filePath, cancellationToken).ConfigureAwait(false);
            try
            {
                // A file protected on another machine (a copied data root) does not open here, and the
                // device has to be enrolled again.
                var json = ProtectedData.Unprotect(blob, null, _scope);
                Current = JsonSerializer.Deserialize<CloudCredentials>(json) ?? CloudCredentials.None;
            }
            catch (Exception ex) when (ex is CryptographicException or JsonException)
            {
                _log.LogWarning(ex,
                    "sync.credentials_unreadable: {File} could not be opened on this machine; the device " +
                    "counts as not enrolled until it is enrolled again. The file is left as it is.", _filePath);
                Current = CloudCredentials.None;
            }

            return Current;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async Task SaveAsync(CloudCredentials credentials, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var blob = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(credentials), null, _scope);
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            // Written beside the target and moved over it, so a crash mid-write leaves the old file.
            var tempPath = _filePath + ".tmp";
            await File.WriteAllBytesAsync(tempPath, blob, cancellationToken).ConfigureAwait(false);
            File.Move(tempPath, _filePath, overwrite: true);
            Current = credentials;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            File.Delete(_filePath);
            Current = CloudCredentials.None;
        }
        finally
        {
            _lock.Release();
        }
    }
}
