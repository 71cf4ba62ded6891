namespace AlsaNor.Core.Pricing;

/// <summary>
/// Why a sale may not postpone payment. Credit is a separate, explicit choice at the
/// point of sale (Backlog.md 'Credit sales are optional') — never a default the seller could forget.
/// A refusal always ends in a named owner action, never in stock being held
/// (Backlog.md 'Credit sales and debt payments'): an unknown account is opened, a limit is raised
/// or the balance is collected, a policy is decided.
/// </summary>
public enum CreditRefusalReason
{
    /// <summary>No account, or one that may not buy on credit. Nothing is committed.</summary>
    CreditNotAllowed,

    /// <summary>The balance would pass the account's own limit. An explicit owner action, never a silent fallback to cash.</summary>
    LimitExceeded,
}
