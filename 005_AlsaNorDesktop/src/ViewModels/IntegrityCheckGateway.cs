using AlsaNor.Data.Integrity;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// Runs the same two silent passes the back office relies on — the batch ledger
/// (STK-020/021) and the customer balances (DEBT-040) — at the operator's own
/// request, and hands back a single outcome.
/// </summary>
/// <remarks>
/// This is an ON-DEMAND run, never a startup or scheduled one: the knowledge that
/// an entry quietly did not post must not cost a cashier a well-lit moment waiting
/// at a till.
/// </remarks>
public sealed class IntegrityCheckGateway : IIntegrityCheckGateway
{
    /// <summary>The trigger this path reports under — never the startup label.</summary>
    public const string ManualTrigger = "Manual";

    private readonly IntegrityAuditService _audits;

    public IntegrityCheckGateway(IntegrityAuditService audits)
    {
        ArgumentNullException.ThrowIfNull(audits);
        _audits = audits;
    }

    /// <inheritdoc/>
    public async Task<ManualIntegrityPass> RunManualPassAsync(
        bool autoCorrect, CancellationToken cancellationToken = default)
    {
        // Batch ledger first, then customer balances; both report under the Manual trigger and
        // take the same autoCorrect flag, so a read-only press never writes through either audit.
        var batches = await _audits.AuditAsync(ManualTrigger, autoCorrect, cancellationToken)
            .ConfigureAwait(false);
        var customers = await _audits.AuditCustomerBalancesAsync(ManualTrigger, autoCorrect, cancellationToken)
            .ConfigureAwait(false);

        // The full balance rebuild runs only when correcting, after both audits; a null count is
        // what tells the screen the press stayed read-only.
        int? balancesRebuilt = autoCorrect
            ? await _audits.RebuildAllBalancesAsync(cancellationToken).ConfigureAwait(false)
            : null;

        return new ManualIntegrityPass(
            BatchRowsChecked: batches.RowsChecked,
            BatchDrifts: batches.Discrepancies.Count,
            NegativeBatches: batches.NegativeBatches.Count,
            CustomerDrifts: customers.Count,
            AutoCorrected: batches.AutoCorrected,
            BalancesRebuilt: balancesRebuilt);
    }
}
