/*
 * Declares the data seams the desktop view models call for alerts, the alert inbox, customer
 * files, the dashboard, the item ledger and live analytics. Each returns report, page or listing
 * types from the data layer, written with their full namespaces. Every method is asynchronous and
 * takes an optional cancellation token that defaults to none. Writes that record who acted, such
 * as dismissing an alert or changing a customer's wholesale flag or allergies note, take the
 * acting app user's id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace AlsaNor.Desktop.ViewModels;

public interface IAlertGateway
{
    Task<AlsaNor.Data.Reports.LowStockReport> ReadLowStockAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// IDashboardGateway also reads this same ExpiryHorizonReport type through its own
    /// ReadExpiryAsync.
    /// </summary>
    Task<AlsaNor.Data.Reports.ExpiryHorizonReport> ReadExpiryAsync(CancellationToken cancellationToken = default);
    Task<AlsaNor.Data.Backup.BackupHealth> ReadBackupHealthAsync(CancellationToken cancellationToken = default);
}

public interface IAlertInboxGateway
{
    /// <summary>
    /// When the caller gives no count, take defaults to 50 open alerts.
    /// </summary>
    Task<AlsaNor.Data.Alerts.AlertInboxPage> ReadOpenAsync(int take = 50, CancellationToken cancellationToken = default);
    Task<bool> DismissAsync(Guid alertId, Guid actingAppUserId, CancellationToken cancellationToken = default);
}

public interface ICustomerFileGateway
{
    Task<AlsaNor.Data.Reports.CustomerFile> ReadAsync(Guid customerId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AlsaNor.Data.Reports.CustomerPurchaseRow>> ReadPurchasesAsync(Guid customerId, int limit, CancellationToken cancellationToken = default);
    Task SetWholesaleAsync(Guid customerId, bool isWholesale, Guid actingAppUserId, CancellationToken cancellationToken = default);
    Task SetAllergiesNoteAsync(Guid customerId, string allergiesNote, Guid actingAppUserId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AlsaNor.Data.Sales.CustomerListing>> SearchAsync(string query, int limit, CancellationToken cancellationToken = default);
    Task<Guid> CreateAsync(string fullName, string phone, bool isCreditAllowed, long? creditLimitMinor, CancellationToken cancellationToken = default);
}

public interface IDashboardGateway
{
    Task<AlsaNor.Data.Reports.DayReport> ReadDayAsync(string businessDate, CancellationToken cancellationToken = default);
    Task<AlsaNor.Data.Reports.ExpiryHorizonReport> ReadExpiryAsync(CancellationToken cancellationToken = default);
}

public interface IItemLedgerGateway
{
    Task<AlsaNor.Data.Reports.ItemLedgerCard> ReadAsync(Guid itemId, CancellationToken cancellationToken = default);
}

public interface ILiveAnalyticsGateway
{
    /// <summary>
    /// The range is passed as two business-date strings, a start and an end, not as DateTime
    /// values.
    /// </summary>
    Task<AlsaNor.Data.Reports.LiveAnalyticsReport> ReadAsync(string fromBusinessDate, string toBusinessDate, CancellationToken cancellationToken = default);
}
