/*
 * Forwards this branch's stock lookup straight to the StockLookupReader given at construction,
 * which is its only state, passing the cancellation token through unchanged.
 */
using AlsaNor.Data.Inventory;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>The real wiring onto the stock lookup reader.</summary>
public sealed class StockLookupGateway : IStockLookupGateway
{
    private readonly StockLookupReader _reader;

    public StockLookupGateway(StockLookupReader reader)
    {
        // A null reader fails here, at construction, rather than on the first read.
        ArgumentNullException.ThrowIfNull(reader);
        _reader = reader;
    }

    /// <inheritdoc/>
    public Task<StockLookupPage> ReadThisBranchAsync(CancellationToken cancellationToken = default)
        => _reader.ReadThisBranchAsync(cancellationToken);
}
