namespace AlsaNor.Core.Sync.Wire;

/// <summary>
/// The '<c>ledger_flags[]</c>' entry vocabulary closing the cross-document
/// contracts drift set. Recognisers tolerate ADDITIVE values — an unrecognised flag is never
/// an error — so a flag vanishing from the emitting list is silent SEVERITY LOSS (an alert that
/// cannot raise), never a breaking change: the drift guard is the wire SPELLING against
/// these constants, which no compiler can prove on a JSON string.
/// </summary>
public static class LedgerFlagWire
{
    /// <summary>
    /// These spellings must match the wire byte for byte, because an unrecognised flag is ignored
    /// rather than rejected.
    /// </summary>
    public const string QuarantinedMoneyEvent = "quarantined_money_event";
    public const string Critical = "critical";
    public const string OwnerReview = "owner_review";
    public const string Reliable = "reliable";
    public const string Unreliable = "unreliable";
}
