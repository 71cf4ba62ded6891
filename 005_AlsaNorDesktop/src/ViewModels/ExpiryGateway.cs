using AlsaNor.Data.Reports;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// Reads this branch's local expiry report and hands it to the view model through
/// <see cref="IExpiryGateway"/>.
/// </summary>
public sealed class ExpiryGateway : IExpiryGateway
{
    private readonly ExpiryHorizonReader _reader;

    /// <summary>
    /// The reader is required; a null is refused here instead of failing on the first read.
    /// </summary>
    public ExpiryGateway(ExpiryHorizonReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        _reader = reader;
    }

    /// <summary>
    /// This passes straight through to the reader's branch-only read; cancellation is handed on
    /// unchanged.
    /// </summary>
    public Task<ExpiryHorizonReport> ReadAsync(CancellationToken cancellationToken = default) =>
        _reader.ReadThisBranchAsync(cancellationToken);
}
