namespace AlsaNor.Data.Sync;

/// <summary>
/// Every member returns the resulting WriteMode so callers act on the derived capture mode rather
/// than re-reading the gate themselves.
/// </summary>
public interface ISyncGateWriter
{
    /// <summary>Records the gate state (+ reason) and re-derives the capture mode.</summary>
    Task<WriteMode> ApplyAsync(string gateState, string reason, CancellationToken cancellationToken = default);

    /// <summary>
    /// Re-derives the gate from the database's own business settings, so a freshly opened
    /// connection never captures business rows while the persisted gate is closed.
    /// </summary>
    Task<WriteMode> SynchroniseFromDatabaseAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a bool rather than a WriteMode, since raising an alert does not re-derive the
    /// capture mode.
    /// </summary>
    Task<bool> RaiseSyncAlertAsync(string alertType, string severity, string titleAr, string bodyAr, CancellationToken cancellationToken = default);

    /// <summary>
    /// Transactionally clears the "bin was wiped" security alert and restores the recovery boot
    /// marker to its precomputed restart value (<c>required</c> when the direct recovery window
    /// is enabled, otherwise <c>not_needed</c>) — so the normal direct recovery handshake (offer
    /// → restore backup → ready → restart) runs immediately at the next login, with no detour
    /// through the emergency window.
    /// </summary>
    Task<WriteMode> CompleteRecoveryAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Transactionally completes the emergency-window bypass: clears the "bin was wiped" security
    /// alert (the wipe is acknowledged), sets recovery to <c>bypassed</c>, and records the
    /// owner's user id — so this owner's emergency window never offers recovery and the app
    /// continues into local-only operation.
    /// </summary>
    Task<WriteMode> BypassRecoveryAsync(Guid ownerUserId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Resumes a routine cloud session that booted into local-only by the emergency
    /// bypass, so it re-evaluates the private gate and protected defaults after databases
    /// open normally — no restart needed.
    /// </summary>
    Task<WriteMode> ResumeUnderEmergencyBypassAsync(CancellationToken cancellationToken = default);
}
