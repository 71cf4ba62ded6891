namespace AlsaNor.Core.Audit;

/// <summary>
/// The closed severity vocabulary for security-relevant security events (Sightings/sightings.md
/// §5.5,§5.7 — the owner-party review rollup §2.5 keys on these). One introduction of the
/// constants, co-located with the ledger that owns the column: nine parties had each
/// re-declared the identical strings as bare literals (the alert-type divergence
/// defect, one axis over), and a typo at any of them would have fallen silently to
/// Info and disclosed NOTHING to the owner party. The literals still exist in exactly
/// one place — now they are these read-only bindings instead of five
/// copies apiece.
/// </summary>
public static class AuditSeverity
{
    /// <summary>
    /// The values equal the member names, and they are stored as text, so renaming a member changes
    /// the stored string.
    /// </summary>
    public const string Info = nameof(Info);
    public const string Warning = nameof(Warning);
    public const string Critical = nameof(Critical);
}
