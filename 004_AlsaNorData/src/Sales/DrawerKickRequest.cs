namespace AlsaNor.Data.Sales;

/// <summary>
/// One drawer kick to record: who opened it, who approved it, why, the document it belongs to (if
/// any), the Arabic note written to the audit entry, and the open cash session, if any.
/// </summary>
public sealed record DrawerKickRequest(
    Guid ActingAppUserId,
    Guid ApprovedByAppUserId,
    DrawerOpenReason Reason,
    Guid? DocumentId,
    string NoteAr,
    Guid? CashSessionId);
