namespace AlsaNor.Data.Sales;

/// <summary>
/// One drawer cash movement as the cashier records it: the open session, the kind, the unsigned
/// amount (minor units) and its direction, the mandatory Arabic note, who recorded it and who
/// approved it, when an approval was needed.
/// </summary>
public sealed record DrawerCashRequest(
    Guid CashSessionId,
    DrawerCashKind Kind,
    long AmountMinor,
    bool IsInflow,
    string NoteAr,
    Guid AppUserId,
    Guid? ApprovedByUserId);

/// <summary>The recorded movement: its id and the signed amount stored (negative when cash left).</summary>
public sealed record RecordedDrawerCash(Guid CashMovementId, long SignedAmountMinor);
