/*
 * Loads one local calendar month of attendance events through the gateway, wraps each as an
 * AttendanceRecordLine and keeps them in _all. Apply then copies the lines matching SelectedName
 * into Rows and recomputes the summary from what is shown. The month arrows move Month and
 * MonthText and reload. Each load rebuilds the name picker from that month's records, keeping the
 * previous choice if that name still appears. The class only reads through the gateway and never
 * writes.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Attendance.CheckIn;
using AlsaNor.Core.Time;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// لُبّيّة قراءة سجلّ الحضور — شهر بحاله مع لاقطة الاسم، عبر
/// <see cref="IAttendanceRecordsGateway"/>. لا يكتب شيئاً إطلاقاً.
/// </summary>
public sealed partial class AttendanceRecordsViewModel : ObservableObject
{
    /// <summary>
    /// Used both as the first entry of Names and as the SelectedName value that turns off the name
    /// filter in Apply.
    /// </summary>
    public const string AllNamesAr = "الكلّ";
    public const string NothingAr = "لا حركات في هذا المدى.";

    private readonly IAttendanceRecordsGateway _gateway;
    private readonly IClock _clock;
    private readonly ILogger<AttendanceRecordsViewModel> _logger;

    // أوّل يوم في الشهر المعروض بالتوقيت المحليّ.
    [ObservableProperty]
    private DateTime _month;

    [ObservableProperty]
    private string _monthText = string.Empty;

    [ObservableProperty]
    private string _summaryAr = NothingAr;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _errorMessageAr = string.Empty;

    [ObservableProperty]
    private string _selectedName = AllNamesAr;

    public ObservableCollection<AttendanceRecordLine> Rows { get; } = new();
    public ObservableCollection<string> Names { get; } = new() { AllNamesAr };

    /// <summary>
    /// Holds the whole loaded month, so a name change only re-filters in memory and never queries
    /// again.
    /// </summary>
    private List<AttendanceRecordLine> _all = [];

    /// <param name="gateway">مدخل قراءة السجلّ.</param>
    /// <param name="clock">الساعة.</param>
    /// <param name="logger">مسار التعذّر.</param>
    public AttendanceRecordsViewModel(
        IAttendanceRecordsGateway gateway,
        IClock clock,
        ILogger<AttendanceRecordsViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(logger);
        _gateway = gateway;
        _clock = clock;
        _logger = logger;

        // اليوم المحليّ لا UTC.
        var now = DateTimeOffset.FromUnixTimeMilliseconds(_clock.UnixMillisecondsUtc()).ToLocalTime().Date;
        // The clock's local day is cut back to the 1st of its month at midnight, so a 17th becomes
        // the 1st and MonthText becomes year-month.
        _month = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Local);
        _monthText = _month.ToString("yyyy-MM", CultureInfo.InvariantCulture);
    }

    /// <summary>يحمل شهر الحالة.</summary>
    /// <param name="cancellationToken">قطع الإيقاف.</param>
    [RelayCommand]
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        IsBusy = true;
        ErrorMessageAr = string.Empty;
        try
        {
            var from = Month;
            // The range is the 1st of this month up to the 1st of the next, which fits the
            // gateway's inclusive start and exclusive end. AddMonths carries December over into
            // January.
            var to = from.AddMonths(1);
            var records = await _gateway
                .ReadBetweenAsync(ToUnixMs(from), ToUnixMs(to), cancellationToken)
                .ConfigureAwait(true);
            _all = records.Select(r => new AttendanceRecordLine(r)).ToList();

            // لاقطة الأسماء على ما حُمّل في هذا الشهر.
            var previous = SelectedName;
            Names.Clear();
            Names.Add(AllNamesAr);
            foreach (var name in _all.Select(l => l.NameAr).Distinct(StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal))
            {
                Names.Add(name);
            }
            // Setting SelectedName runs Apply through OnSelectedNameChanged only when the value
            // changes, so the explicit Apply below is still needed when the choice stays the same.
            SelectedName = Names.Contains(previous, StringComparer.Ordinal) ? previous : AllNamesAr;
            Apply();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "attendance_records.read_failed");
            ErrorMessageAr = "تعذّرت قراءة سجلّ الحضور.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public Task PreviousMonthAsync()
    {
        return GoAsync(-1);
    }

    [RelayCommand]
    public Task NextMonthAsync()
    {
        return GoAsync(1);
    }

    private Task GoAsync(int months)
    {
        // Month changes before the reload, and MonthText is updated by hand because it is a
        // separate property.
        Month = Month.AddMonths(months);
        MonthText = Month.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        return LoadAsync();
    }

    partial void OnSelectedNameChanged(string value)
    {
        Apply();
    }

    private void Apply()
    {
        Rows.Clear();
        foreach (var line in _all)
        {
            // Names are matched ordinally, the same way the picker was deduplicated.
            if (SelectedName != AllNamesAr
                && !string.Equals(line.NameAr, SelectedName, StringComparison.Ordinal))
            {
                continue;
            }
            Rows.Add(line);
        }
        if (Rows.Count == 0)
        {
            SummaryAr = NothingAr;
            return;
        }

        // الملخّص يعدّ ما يُعرض فعلاً.
        var arrivals = Rows.Count(r => r.Record.Direction == AttendanceDirection.In);
        // Late uses MinutesLate > 0, the same test as the Warn tone, and unstamped matches the
        // Neutral tone.
        var late = Rows.Count(r => r.Record.Punctuality is { MinutesLate: > 0 });
        var unstamped = Rows.Count(r => r.Record.Punctuality is null);
        SummaryAr = string.Create(
            CultureInfo.InvariantCulture,
            $"حركات: {Rows.Count} · دخول: {arrivals} · متأخّر: {late} · بلا دوام مسجَّل: {unstamped}");
    }

    private static long ToUnixMs(DateTime local)
    {
        // Marking the value as Local makes the offset the local one for that date, so the month
        // bounds follow local midnight.
        return new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Local)).ToUnixTimeMilliseconds();
    }
}
