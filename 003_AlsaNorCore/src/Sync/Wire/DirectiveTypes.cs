namespace AlsaNor.Core.Sync.Wire;

/// <summary>
/// The '<c>directives[]</c>' entry vocabulary of '<c>/api/sync/v1</c>' (Dictionary.md "Directive structure"),
/// one SERVER-ROUTED instruction per value, dispatched by these exact lowercase strings.
/// SyncEngine.RunCycleAsync branches on '<c>pull_now</c>'; the vocabulary's spelling has one home, the
/// taxonomy's first half compiled the same way SyncErrorCodes ended the second's.
/// </summary>
public static class DirectiveTypes
{
    /// <summary>CloudStockPuller re-arm — the tablet pulls again before its next period (no payload).</summary>
    public const string PullNow = "pull_now";

    /// <summary>
    /// Whole-timeline replacement (Backlog.md — cloud restore executor): the tablet
    /// re-derives its projector tables from the received history. Carries an EMPTY '<c>data</c>' object by design.
    /// </summary>
    public const string ForceBaseline = "force_baseline";
}
