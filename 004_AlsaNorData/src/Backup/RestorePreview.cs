namespace AlsaNor.Data.Backup;

/// <summary>
/// What a candidate backup set contains, read-only, BEFORE the user commits to
/// a restore — so the confirmation can say "18,432 فاتورة, 2,104 حركة مخزون, …"
/// instead of a bare "Restore this backup?" (عقيدة 33: state the risk, and name
/// what is about to be replaced).
///
/// <para>
/// <see cref="SchemaVersion"/> is the restorability gate and is STRICT: restoring
/// an older backup swaps the whole database (<c>IncrementalBackupService.RestoreDatabaseAsync</c>),
/// which would silently downgrade every migration applied since. A branch must
/// repair-upgrade (pull main → migrate) before it can restore to a backup taken
/// there — so a mismatch is a refusal here, not a warning. (Backups carry no
/// store id, so the cross-store case this looks like — one store's PC restoring
/// onto another store's branch — cannot even be told apart from there; BackupCoordinator
/// lands a cross-store restore in the Segregated <c>Imported</c> tier instead,
/// read-only by construction.)
/// </para>
/// </summary>
public sealed record RestorePreview(
    string DirectoryPath,
    long TakenAtUtcMs,
    long SchemaVersion,
    string IntegrityVerdict,
    long Sales,
    long Items,
    long StockMovements,
    long Customers,
    bool HasAttendance,
    string RefusalAr)
{
    /// <summary>True when the backup set can be restored at all (no refusal).</summary>
    public bool CanRestore => RefusalAr.Length == 0;
}

/// <summary>
/// What actually happened, so the caller can say it plainly (translation-audit
/// §late-review: never mutate the database without a safety copy and a
/// readable result — <see cref="Restored"/> false means this came back clean
/// and the DATABASE WAS NOT CHANGED: the safety copy failed, or the swap did).
/// </summary>
public sealed record RestoreOutcome(
    bool Restored,
    string? SafetyCopyPath,
    string MessageAr);
