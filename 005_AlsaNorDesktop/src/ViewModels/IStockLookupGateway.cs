using AlsaNor.Data.Inventory;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>The stock lookup's READS — "how many do we have of X", the pharmacist's first move
/// in dispensing. No mutation, no print.</summary>
public interface IStockLookupGateway
{
    /// <summary>This branch's stock — every section, each batch with its number, expiry and
    /// quantity.</summary>
    Task<StockLookupPage> ReadThisBranchAsync(CancellationToken cancellationToken = default);
}
