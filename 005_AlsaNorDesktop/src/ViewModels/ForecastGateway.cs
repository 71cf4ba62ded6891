using AlsaNor.Data.Reports;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The forecast screen's consumer of the reader — and only that.
/// </summary>
public sealed class ForecastGateway : IForecastGateway
{
    private readonly DemandForecastReader _reader;

    public ForecastGateway(DemandForecastReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        _reader = reader;
    }

    /// <summary>
    /// Always reads this branch only; no other branch can be picked through this gateway.
    /// </summary>
    public Task<DemandForecastReport> ReadAsync(CancellationToken cancellationToken = default)
    {
        return _reader.ReadThisBranchAsync(cancellationToken);
    }
}
