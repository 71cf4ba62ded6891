namespace AlsaNor.Core.Sync;

/// <summary>
/// The stable taxonomy of a failed sync GROUP — Sightings ("three-way alert-type
/// divergence"): ClearDeadLetter and the sync screen each re-derived a failure class from
/// the free-text LastError's FIRST TOKEN, with different vocabularies, while RetryAsync's
/// field still read from a constant nothing wrote — the taxonomy was the capability
/// that sat unwired behind the later text-sniffing. One constant per code: a typo in a
/// group marker now fails to COMPILE in the one place every reader shares.
/// </summary>
public static class SyncErrorCodes
{
    /// <summary>Connectivity failure — the group's LastError MUST lead with this token (every reader falls back to first-token sniffing, which presumes exactly this shape).</summary>
    public const string Network = "NETWORK";

    /// <summary>Request timeout — the other connectivity class every reader recognises ("TIMEOUT ...").</summary>
    public const string Timeout = "TIMEOUT";

    /// <summary>
    /// The anti-MITM wall (sightings/sightings.md §8): a login whose PINNED leaf
    /// did not match with <c>ValidationOverride='pin_failed'</c> in the BODY. RetryAsync's
    /// unconditional minimum backoff used to mask the alert screen's actionable
    /// response (AlertRules.PostSyncDegradedActionAr branches on exactly this class):
    /// A Retry + BACKOFF_MIN_MS floor gave an extra wait an OPERATOR watching the
    /// screen never chose and matched no suggested action. Class-matched — NEVER
    /// status-keyed: 'pin_failed' legitimately rides in certificate-error 403s, which
    /// retries with growing backoff exactly as before; only the TLS class owns the
    /// no-floor branch (QUESTIONS.md §S7 carving).
    /// </summary>
    public const string TlsPinFailure = "TLS_PIN_FAILURE";
}
