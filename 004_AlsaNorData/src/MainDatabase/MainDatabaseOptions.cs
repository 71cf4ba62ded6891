namespace AlsaNor.Data.MainDatabase;

/// <summary>
/// Where the main database lives, and which background schedulers run.
/// </summary>
public sealed class MainDatabaseOptions
{
    /// <summary>The installation's data root; the database sits under its <c>data</c> folder.</summary>
    public required string DataRoot { get; init; }

    /// <summary>Whether the backup scheduler runs. On by default.</summary>
    public bool RunBackupScheduler { get; init; } = true;

    /// <summary>Whether the integrity audit scheduler runs. On by default.</summary>
    public bool RunIntegrityAuditScheduler { get; init; } = true;
}
