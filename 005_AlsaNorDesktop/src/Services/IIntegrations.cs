using System.Threading;
using System.Threading.Tasks;
using AlsaNor.Core.Export;

namespace AlsaNor.Desktop.Services;

/// <summary>
/// The POS's outbound seam onto the commit engine.
/// </summary>
public interface IPosSaleCommitter
{
    /// <summary>
    /// Returns a result object rather than throwing for every outcome, so callers read the result
    /// to learn whether the sale was committed.
    /// </summary>
    Task<AlsaNor.Data.Sales.SaleCommitResult> CommitAsync(AlsaNor.Data.Sales.SaleDraft draft, CancellationToken cancellationToken = default);
}

/// <summary>Whether the cash drawer opens when a receipt prints.</summary>
public interface IDrawerOnPrintPolicy
{
    /// <summary>
    /// Asked at print time, so a change in the setting takes effect on the next receipt.
    /// </summary>
    Task<bool> OpenDrawerOnPrintAsync(CancellationToken cancellationToken = default);
}

/// <summary>Hands a finished export file on to the user.</summary>
public interface IExportDelivery
{
    /// <summary>
    /// Takes both the written file's path and the name to offer the user, which may differ.
    /// </summary>
    Task DeliverAsync(string path, string suggestedFileName, CancellationToken cancellationToken);
}

/// <summary>Asks where an export should be saved.</summary>
public interface IExportDestination
{
    /// <summary>
    /// Synchronous, as it waits on the user's choice.
    /// </summary>
    string? AskWhereToSave(string suggestedFileName);
}

/// <summary>A grid that can build an export sheet of what it shows.</summary>
public interface IExportableGrid
{
    /// <summary>
    /// Builds the sheet from what the grid currently shows.
    /// </summary>
    ExportSheet? BuildExportSheet();
}

/// <summary>Prints an export sheet.</summary>
public interface IGridPrinter
{
    /// <summary>
    /// Returns whether the sheet was printed.
    /// </summary>
    bool Print(ExportSheet sheet);
}
