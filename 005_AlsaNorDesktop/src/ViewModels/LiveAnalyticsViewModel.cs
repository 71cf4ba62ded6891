/*
 * Keeps a business-date window that starts as the last DefaultWindowDays business days ending
 * today, checks it, reads one report through the gateway and spreads it over four observable
 * tables plus the peak-hour and headline strings. RefreshAsync sets the busy flag and clears the
 * old error, validates the window, reads the report, then hands it to Fill. Fill clears every
 * table first, so each successful read replaces the previous board instead of adding to it.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Time;
using AlsaNor.Data.Reports;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// Drives the live analytics board: reads one date window and fills its hourly, section,
/// fast-mover and branch tables.
/// </summary>
public sealed partial class LiveAnalyticsViewModel : ObservableObject
{
    /// <summary>The window a fresh board covers, ending on today's business date.</summary>
    public const int DefaultWindowDays = 28;

    /// <summary>Nothing read yet — just waiting for a refresh.</summary>
    public const string NothingReadYetAr = "اضغط «تحديث» لقراءة المدة.";

    /// <summary>A window with no sale in it — one line, not a refusal.</summary>
    public const string NoTradeAr = "لا مبيعات في هذه المدة.";

    /// <summary>The caveat that hour and section figures are before returns are deducted.</summary>
    public const string GrossNoteAr = "أرقام الساعات والأقسام قبل خصم المرتجعات — المرتجع مستند بيومه المحاسبي. لوحة الفروع وحدها تطرح المرتجعات.";

    /// <summary>The branch block's own caveat.</summary>
    public const string BranchScopeAr = "مقارنة الفروع: إجماليات فقط — لا فواتير ولا زبائن ولا أصناف ولا موظفين من فرع آخر.";

    /// <summary>The fast-mover block's own caveat.</summary>
    public const string FastMoversScopeAr = "الأسرع حركةً = عدد الأيام التي بيع فيها الصنف، لا عدد الوحدات. سلة جملة واحدة لا تجعل الصنف سريعًا.";

    /// <summary>
    /// Used both to parse the calendar's date in the constructor and to check user input, so both
    /// must be in this exact yyyy-MM-dd shape; ParseExact throws if the calendar's date is not.
    /// </summary>
    private const string BusinessDateFormat = "yyyy-MM-dd";

    /// <summary>
    /// Windows longer than this are refused before any read; exactly 92 days is still allowed.
    /// </summary>
    private const int HOURLY_HORIZON_HARD_CAP_DAYS = 92;

    private readonly ILiveAnalyticsGateway _gateway;
    private readonly ILogger<LiveAnalyticsViewModel> _logger;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _fromDate;

    [ObservableProperty]
    private string _toDate;

    [ObservableProperty]
    private string _errorMessageAr = string.Empty;

    [ObservableProperty]
    private string _headlineAr = NothingReadYetAr;

    [ObservableProperty]
    private string _peakHourAr = string.Empty;

    public ObservableCollection<HourlyLine> Hourly { get; } = [];

    public ObservableCollection<SectionLine> Sections { get; } = [];

    public ObservableCollection<FastMoverLine> FastMovers { get; } = [];

    public ObservableCollection<BranchLine> Branches { get; } = [];

    public LiveAnalyticsViewModel(
        ILiveAnalyticsGateway gateway,
        BusinessCalendar calendar,
        ILogger<LiveAnalyticsViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(calendar);
        ArgumentNullException.ThrowIfNull(logger);
        _gateway = gateway;
        _logger = logger;
        // AddDays(1 - 28) moves back 27 days, so the inclusive window from _fromDate to today
        // covers exactly 28 days.
        var today = calendar.BusinessDate();
        _toDate = today;
        _fromDate = DateOnly.ParseExact(today, BusinessDateFormat, CultureInfo.InvariantCulture)
            .AddDays(1 - DefaultWindowDays)
            .ToString(BusinessDateFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>One headline line for the peak-hour decision, whatever its answer.</summary>
    public static string FormatPeakHour(PeakHourFinding finding)
    {
        ArgumentNullException.ThrowIfNull(finding);
        var observed = string.Create(
            CultureInfo.InvariantCulture,
            $"{finding.ObservedDays} أيام من {finding.RequiredDays} · {finding.SaleCount} فاتورة من {finding.RequiredSaleCount}");
        // Only a finding that is decided and also carries an hour gets the peak line; an undecided
        // finding, or a decided one with no hour, gets the not-enough-history line with the same
        // observed counts.
        if (finding is { IsDecided: true, Hour: { } hour })
        {
            return string.Create(
                CultureInfo.InvariantCulture, $"ساعة الذروة: {hour:00}:00 — قيست على {observed}");
        }

        return string.Create(
            CultureInfo.InvariantCulture, $"لا ذروة بعد — تاريخ غير كافٍ ({observed})");
    }

    [RelayCommand]
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        IsBusy = true;
        ErrorMessageAr = string.Empty;
        try
        {
            // The check sits inside the try so the finally still clears IsBusy on this early
            // return; a refused window leaves the previous tables as they were.
            var refusal = WindowRefusalAr();
            if (refusal.Length > 0)
            {
                ErrorMessageAr = refusal;
                return;
            }

            // ConfigureAwait(true) resumes on the captured context before Fill touches the bound
            // collections. OperationCanceledException is not caught, so cancellation reaches the
            // caller while IsBusy is still reset.
            var report = await _gateway.ReadAsync(FromDate, ToDate, cancellationToken).ConfigureAwait(true);
            Fill(report);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "analytics.read_failed: the live analytics board did not load.");
            ErrorMessageAr = "تعذّر تحميل التحليلات. حاول مرة أخرى.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Empty when the window's own format and range are fine.</summary>
    private string WindowRefusalAr()
    {
        if (!DateOnly.TryParseExact(FromDate, BusinessDateFormat,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var from) ||
            !DateOnly.TryParseExact(ToDate, BusinessDateFormat,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var to))
        {
            return "التاريخ يُكتب هكذا: 2026-08-12.";
        }

        // DayNumber difference plus one counts both ends: equal dates give 1, an end date one day
        // before the start gives 0 and is refused.
        var days = to.DayNumber - from.DayNumber + 1;
        if (days < 1)
        {
            return "تاريخ النهاية قبل تاريخ البداية.";
        }

        return days > HOURLY_HORIZON_HARD_CAP_DAYS
            ? string.Create(
                CultureInfo.InvariantCulture,
                $"المدة {days} يومًا — التوزيع بالساعة يُحسب على {HOURLY_HORIZON_HARD_CAP_DAYS} يومًا كحد أقصى.")
            : string.Empty;
    }

    /// <summary>Replaces every table with one report's rows; shares are of that report's own totals.</summary>
    private void Fill(LiveAnalyticsReport report)
    {
        Hourly.Clear();
        Sections.Clear();
        FastMovers.Clear();
        Branches.Clear();

        // Two passes are needed because every bar is scaled against the busiest hour, known only
        // after all buckets are seen. For example, a peak of 40 sales and a bucket of 10 give a
        // width of 220 * 10 / 40 = 55. An overflow here is caught by RefreshAsync after the tables
        // were already cleared.
        var peakCount = 0;
        var saleCount = 0;
        foreach (var bucket in report.Hourly)
        {
            peakCount = Math.Max(peakCount, bucket.SaleCount);
            saleCount = checked(saleCount + bucket.SaleCount);
        }

        foreach (var bucket in report.Hourly)
        {
            // The peak bar is flagged only when the report's peak finding names an hour, so an
            // undecided peak highlights no bar.
            Hourly.Add(new HourlyLine(bucket, peakCount, report.PeakHour.Hour is { } peak && peak == bucket.Hour));
        }

        // The summed base units are the share denominator. A section selling 30 of 120 units shows
        // 25%. A total of zero or less makes every share empty.
        long qtyTotal = 0;
        foreach (var row in report.Sections)
        {
            qtyTotal = checked(qtyTotal + row.QtySoldBase);
        }

        foreach (var row in report.Sections)
        {
            Sections.Add(new SectionLine(row, qtyTotal));
        }

        foreach (var row in report.FastMovers)
        {
            FastMovers.Add(new FastMoverLine(row));
        }

        foreach (var row in report.Branches)
        {
            Branches.Add(new BranchLine(row));
        }

        PeakHourAr = FormatPeakHour(report.PeakHour);
        // The sale count here is the sum of the hourly buckets, so a window with no hourly sales
        // shows NoTradeAr even if other tables have rows.
        HeadlineAr = saleCount == 0
            ? NoTradeAr
            : string.Create(
                CultureInfo.InvariantCulture,
                $"من {Slashed(report.FromBusinessDate)} إلى {Slashed(report.ToBusinessDate)} · {report.WindowDays} يومًا · {saleCount} فاتورة · {report.Sections.Count} قسم");
    }

    /// <summary>The board shows dates the way every other screen does — 2026/08/12.</summary>
    private static string Slashed(string businessDate) => businessDate.Replace('-', '/');
}
