// The one client sync error policy (CONTRACT_Sync §11), shared by every door so that the
// disposition of a refusal is decided in a single place.

namespace AlsaNor.Core.Sync;

/// <summary>
/// The client's disposition of a refusal — CONTRACT_Sync §11.
/// </summary>
public static class SyncErrorPolicy
{
    /// <summary>
    /// Maps a refusal to its action (CONTRACT_Sync §11 table). A status of 0 means no response
    /// was received.
    /// </summary>
    public static SyncAction For(int httpStatus, string? errorCode, string? entityType)
    {
        // A pin failure halts even with status 0, so this check must stay ahead of the no-response
        // retry.
        if (string.Equals(errorCode, "TLS_PIN_FAILURE", StringComparison.Ordinal))
        {
            return SyncAction.HaltAndAlert;
        }

        // No response at all is treated like a server error: retried with backoff.
        if (httpStatus == 0)
        {
            return SyncAction.RetryWithBackoff;
        }

        return httpStatus switch
        {
            >= 500 => SyncAction.RetryWithBackoff,
            401 when errorCode is "token_expired" or "token_invalid" => SyncAction.Retry,
            401 => SyncAction.HaltAndAlert,
            404 => SyncAction.Retry,
            409 when errorCode == "duplicate"
                => EntityKinds.IsLedgerCritical(entityType) ? SyncAction.HaltAndAlert : SyncAction.DeadLetterSafe,
            409 => SyncAction.Retry,
            422 => EntityKinds.IsLedgerCritical(entityType) ? SyncAction.HaltAndAlert : SyncAction.DeadLetterSafe,
            429 => SyncAction.RetryWithBackoff,
            _ => SyncAction.HaltAndAlert,
        };
    }
}
