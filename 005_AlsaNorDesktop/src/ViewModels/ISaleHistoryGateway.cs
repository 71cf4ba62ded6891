using AlsaNor.Data.Sales;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>The cashier's recent-sales view and its return/reprint actions.</summary>
public interface ISaleHistoryGateway
{
    /// <summary>Recent sales, bounded by <paramref name="limit"/>.</summary>
    Task<IReadOnlyList<RecentSaleRow>> ReadRecentAsync(int limit, CancellationToken cancellationToken = default);

    /// <summary>The sale's lines with what remains returnable.</summary>
    Task<IReadOnlyList<ReturnableSaleLine>> ReadReturnableLinesAsync(Guid saleId,
        CancellationToken cancellationToken = default);

    /// <summary>Posts a return; the aggregate decides what is allowed.</summary>
    Task<SaleReturnResult> ReturnAsync(SaleReturnRequest request, CancellationToken cancellationToken = default);

    /// <summary>Rebuilds and reprints the sale's receipt — never restocks; the reprint itself is
    /// an auditable act. False when nothing printed.</summary>
    Task<bool> ReprintReceiptAsync(Guid saleId, Guid actingAppUserId,
        CancellationToken cancellationToken = default);
}
