using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Core;
using AlsaNor.Core.Time;
using AlsaNor.Data.Reports;
using AlsaNor.Desktop.Controls;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// Principle 21: the morning summary beside the navigation — business date, today's
/// sales against yesterday, driven by <see cref="IDashboardGateway.ReadDayAsync"/>.
/// Refreshed on «تحديث».
/// </summary>
public sealed partial class DashboardViewModel : ObservableObject
{
    private readonly IDashboardGateway _gateway;
    private readonly BusinessCalendar _calendar;
    private readonly ILogger<DashboardViewModel> _logger;

    public DashboardViewModel(IDashboardGateway gateway, BusinessCalendar calendar, ILogger<DashboardViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(calendar);
        ArgumentNullException.ThrowIfNull(logger);

        _gateway = gateway;
        _calendar = calendar;
        _logger = logger;
    }

    [ObservableProperty] private string _todaySalesText = "—";
    [ObservableProperty] private string _comparisonAr = string.Empty;
    [ObservableProperty] private int _comparisonSign;

    /// <summary>
    /// Expiry alerts here are <b>critical only</b> (expired or ≤ 30 days), so a count
    /// reads as an immediate hazard rather than a catch-all inventory number.
    /// </summary>
    [ObservableProperty] private string _alertCountText = "0";
    [ObservableProperty] private string _criticalHeadlineAr = NothingCriticalAr;

    /// <summary>The critical band only — never restock. Empty when nothing is on fire today.</summary>
    public ObservableCollection<ExpiringBatchLine> Critical { get; } = [];

    /// <summary>Tone of the <b>critical</b> headline only (expired = danger, ≤30d = attention, none = ok).</summary>
    [ObservableProperty] private BadgeTone _criticalTone = BadgeTone.Ok;
    [ObservableProperty] private string _businessDateAr = string.Empty;
    [ObservableProperty] private string _errorMessageAr = string.Empty;
    [ObservableProperty] private bool _isBusy;

    [RelayCommand]
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        IsBusy = true;
        ErrorMessageAr = string.Empty;
        try
        {
            // The business date is a "yyyy-MM-dd" string; yesterday is derived from it, so a date
            // that fails to parse makes both reads ask for the same day.
            var today = _calendar.BusinessDate();
            var yesterday = PreviousDay(today);
            BusinessDateAr = today;

            // ConfigureAwait(true) keeps the property setters that follow on the captured context,
            // which bound UI properties rely on.
            var todayReport = await _gateway.ReadDayAsync(today, cancellationToken).ConfigureAwait(true);
            // Today and yesterday are read one after the other; a failure in either leaves
            // earlier-set fields such as BusinessDateAr showing while the error text appears.
            var yesterdayReport = await _gateway.ReadDayAsync(yesterday, cancellationToken).ConfigureAwait(true);

            TodaySalesText = MoneyText.FormatWholeDinars(Money.FromMilli(todayReport.Totals.TotalSalesMinor));
            FillComparison(todayReport.Totals.TotalSalesMinor, yesterdayReport.Totals.TotalSalesMinor);

            // Expiry is read only after both day reads succeed, so a sales failure leaves the
            // previous critical list in place.
            var expiry = await _gateway.ReadExpiryAsync(cancellationToken).ConfigureAwait(true);
            FillCritical(expiry);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "«لوحة التحكم» could not be read");
            ErrorMessageAr = "تعذّرت قراءة لوحة التحكم.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>The calendar day before <paramref name="businessDate"/>. Exposed for tests.</summary>
    internal static string PreviousDay(string businessDate) =>
        DateOnly.TryParseExact(businessDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            ? day.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : businessDate;

    internal void FillComparison(long todayMinor, long yesterdayMinor)
    {
        // The sign is taken before the zero-base check, so the tone still follows the raw
        // difference when no percentage can be shown.
        ComparisonSign = Math.Sign(todayMinor - yesterdayMinor);
        if (yesterdayMinor <= 0)
        {
            // No meaningful ratio against a zero or negative base (e.g. yesterday was all returns).
            ComparisonAr = todayMinor <= 0 ? "لا مقارنة" : "لا مقارنة — أمس بلا مبيعات";
            return;
        }

        // Integer division truncates toward zero: today 1,050 against yesterday 1,000 gives 5, and
        // 1,009 against 1,000 gives 0 with an up arrow.
        var percent = (todayMinor - yesterdayMinor) * 100 / yesterdayMinor;
        var arrow = ComparisonSign switch { > 0 => "▲", < 0 => "▼", _ => "=" };
        // The absolute value is shown because the arrow already carries the direction.
        ComparisonAr = string.Create(CultureInfo.InvariantCulture, $"{arrow} {Math.Abs(percent)}٪ مقابل أمس");
    }

    /// <summary>Cap on rows <i>rendered</i> below; totals use the full report.</summary>
    public const int CriticalRowLimit = 8;

    public const string NothingCriticalAr = "لا أصناف حرجة اليوم.";

    /// <summary>One line under the critical headline — same scope, no competing definition.</summary>
    public const string CriticalScopeAr = "الحرِج هنا = صلاحية منتهية أو خلال ٣٠ يومًا. المخزون المنخفض على جرس التنبيهات وفي «المخزون».";

    /// <summary>Expired + ≤ 30 days only.</summary>
    private void FillCritical(ExpiryHorizonReport expiry)
    {
        // The list is rebuilt from scratch on every refresh, so rows from an earlier day never
        // linger.
        Critical.Clear();
        // The count comes from the full report, not from the capped list, so the headline can
        // exceed the eight rendered rows.
        var criticalCount = expiry.AlreadyExpired.Count + expiry.Within30.Count;

        void AddCritical(ExpiringBatchRow row)
        {
            if (Critical.Count < CriticalRowLimit)
            {
                Critical.Add(new ExpiringBatchLine(row));
            }
        }

        // Expired rows are added first, so when the cap is reached they push out within-30-days
        // rows rather than the reverse.
        foreach (var row in expiry.AlreadyExpired)
        {
            AddCritical(row);
        }

        foreach (var row in expiry.Within30)
        {
            AddCritical(row);
        }

        // Any expired batch makes the tone Danger, even when within-30-days rows outnumber it.
        CriticalTone = expiry.AlreadyExpired.Count > 0
            ? BadgeTone.Danger
            : criticalCount > 0
                ? BadgeTone.Attention
                : BadgeTone.Ok;

        AlertCountText = criticalCount.ToString("N0", CultureInfo.InvariantCulture);
        CriticalHeadlineAr = criticalCount > 0
            ? string.Create(CultureInfo.InvariantCulture, $"{expiry.AlreadyExpired.Count} منتهية · {expiry.Within30.Count} خلال ٣٠ يومًا")
            : NothingCriticalAr;
    }
}
