using AlsaNor.Core.Import;
using AlsaNor.Data.Import;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The import workbench's sources of truth. Core's import policy is invoked here too, because
/// the workbench needs the operator's <b>data problems</b> itemised rather than merely refused.
/// </summary>
public interface IPriceImportGateway
{
    /// <summary>
    /// Scores a sheet against the live catalogue and returns the reconciliation the operator reads
    /// before committing — <b>without writing anything</b>.
    /// </summary>
    /// <param name="sheet">The workbook's shape, as the UI read it.</param>
    /// <param name="sourceLabel">What the sheet is called in the operator's world.</param>
    Task<ImportPlan> PreviewAsync(ImportSheet sheet, string sourceLabel,
        CancellationToken cancellationToken = default);

    /// <summary>The plan that adjusts every priced item's price to the margin rule — no file
    /// needed.</summary>
    Task<ImportPlan> PlanMarginAsync(int marginPercent, CancellationToken cancellationToken = default);

    /// <summary>Commits a reviewed plan and returns its outcome.</summary>
    Task<ImportOutcome> ConfirmAsync(ImportPlan plan, string fileName, Guid actingAppUserId,
        CancellationToken cancellationToken = default);
}
