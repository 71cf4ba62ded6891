/*
 * Serves the backup screen by handing each request to one of three services. Listing first reads
 * the secondary backup root and then asks the restore service for entries under it. Preview and
 * restore pass straight through, and writing diagnostics adds the log directory fixed at
 * construction.
 */
using AlsaNor.Data.Backup;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// Lists, previews and restores backups, and writes the diagnostic bundle, for the backup screen.
/// </summary>
public sealed class BackupRestoreGateway : IBackupRestoreGateway
{
    private readonly DatabaseRestoreService _restore;
    private readonly BackupDestinationReader _destinations;
    private readonly DiagnosticBundleBuilder _diagnostics;
    private readonly string _logDirectory;

    public BackupRestoreGateway(
        DatabaseRestoreService restore,
        BackupDestinationReader destinations,
        DiagnosticBundleBuilder diagnostics,
        string logDirectory)
    {
        ArgumentNullException.ThrowIfNull(restore);
        ArgumentNullException.ThrowIfNull(destinations);
        ArgumentNullException.ThrowIfNull(diagnostics);

        _restore = restore;
        _destinations = destinations;
        _diagnostics = diagnostics;
        // A null log directory is stored as an empty string, so the diagnostics call never
        // receives null for it.
        _logDirectory = logDirectory ?? string.Empty;
    }

    public async Task<IReadOnlyList<BackupEntry>> ListAsync(CancellationToken cancellationToken = default)
    {
        // The secondary root is read again on every list call rather than cached, so the list
        // reflects the root as it stands at that moment.
        var secondaryRoot = await _destinations.ReadSecondaryRootAsync(cancellationToken)
            .ConfigureAwait(false);

        return _restore.List(secondaryRoot);
    }

    public Task<RestorePreview> PreviewAsync(BackupEntry entry, CancellationToken cancellationToken = default)
        => _restore.PreviewAsync(entry, cancellationToken);

    public Task<RestoreOutcome> RestoreAsync(BackupEntry entry, CancellationToken cancellationToken = default)
        => _restore.RestoreAsync(entry, cancellationToken);

    public Task<DiagnosticBundle> WriteDiagnosticsAsync(
        string destinationRoot,
        CancellationToken cancellationToken = default)
        => _diagnostics.WriteAsync(destinationRoot, _logDirectory, cancellationToken);
}
