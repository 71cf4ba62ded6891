namespace AlsaNor.Data.Sync;

/// <summary>Opportunistic bounded cleanup after an acknowledged flush/pull.</summary>
public sealed record OutboxCleanupOutcome(int AckedRowsDeleted, int BatchRowsDeleted);
