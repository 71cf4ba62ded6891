using AlsaNor.Data.Reports;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// What the dashboard reads — one day's roll-up and the expiry horizon.
/// Lets the ViewModel be tested without a database (see the Data reports).
/// </summary>
public interface IDashboardGateway
{
    /// <summary>One business day, headcount and money alike.</summary>
    /// <param name="businessDate">The local day, YYYY-MM-DD.</param>
    /// <param name="cancellationToken">Aborts the read.</param>
    Task<DayReport> ReadDayAsync(
        string businessDate, CancellationToken cancellationToken = default);

    /// <summary>Batches nearing their expiry.</summary>
    /// <param name="cancellationToken">Aborts the read.</param>
    Task<ExpiryHorizonReport> ReadExpiryAsync(
        CancellationToken cancellationToken = default);
}

/// <summary>
/// The production dashboard gateway — the two Data readers behind.
/// </summary>
public sealed class DashboardGateway : IDashboardGateway
{
    private readonly DayReportReader _days;
    private readonly ExpiryHorizonReader _expiry;

    /// <summary>Wires the readers on for the dashboard to read from.</summary>
    /// <param name="days">The one-day roll-up.</param>
    /// <param name="expiry">The expiry read.</param>
    public DashboardGateway(DayReportReader days, ExpiryHorizonReader expiry)
    {
        // Both readers are checked up front, so a missing registration fails at construction
        // rather than on the dashboard's first read.
        ArgumentNullException.ThrowIfNull(days);
        ArgumentNullException.ThrowIfNull(expiry);
        _days = days;
        _expiry = expiry;
    }

    /// <summary>One business day's roll-up.</summary>
    /// <param name="businessDate">The local day, YYYY-MM-DD.</param>
    /// <param name="cancellationToken">Aborts the read.</param>
    public Task<DayReport> ReadDayAsync(
        string businessDate, CancellationToken cancellationToken = default) =>
        _days.ReadAsync(businessDate, cancellationToken);

    /// <summary>This branch's batches nearing their expiry.</summary>
    /// <param name="cancellationToken">Aborts the read.</param>
    public Task<ExpiryHorizonReport> ReadExpiryAsync(
        CancellationToken cancellationToken = default) =>
        _expiry.ReadThisBranchAsync(cancellationToken);
}
