namespace AlsaNor.Data.Integrity;

/// <summary>
/// Everything a scheduler pass needs to know before deciding whether it runs, read in one statement
/// by <see cref="IntegrityAuditScheduler.ReadDueFactsAsync"/>.
/// </summary>
public readonly record struct IntegrityAuditDueFacts(
    long? LastBatchPassAtUtc,
    long? LastCustomerPassAtUtc,
    bool DrawerIsOpen,
    bool RestoreInProgress);
