using AlsaNor.Data.Import;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>Every <b>priced</b> item laid beside its product — the import's last file against the
/// catalogue's own master price.</summary>
public interface IPriceComparisonGateway
{
    /// <summary>The latest comparison rows.</summary>
    Task<IReadOnlyList<PriceComparisonRow>> CompareLatestAsync(CancellationToken cancellationToken = default);
}
