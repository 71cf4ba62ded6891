/*
 * Shows two separate alert sources in bindable collections: a stored inbox of open alerts, read
 * one page at a time, and alerts derived on demand from low-stock, expiry and backup-health reads.
 * LoadAsync reads the inbox first and the derived alerts second. Each step catches its own
 * failures, so a failing source still lets the other one fill in. DismissAsync closes the selected
 * inbox alert as the signed-in user, clears the selection and reloads both sources. Cancellation
 * is rethrown rather than shown as an error message.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Time;
using AlsaNor.Data.Alerts;
using AlsaNor.Desktop.Session;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>مركز التنبيهات.</summary>
public sealed partial class AlertsCenterViewModel : ObservableObject
{
    /// <summary>الصندوق المسجَّل فارغٌ.</summary>
    public const string NoRecordedAr = "لا تنبيهات مسجَّلة مفتوحة.";

    /// <summary>لا يوجد شيءٌ يحتاج انتباهًا.</summary>
    public const string NoComputedAr = "لا شيء على الرفوف يستدعي انتباهًا.";

    /// <summary>إشعارٌ للمستخدم — في الواجهة ليُبقَى قابلًا للترجمة.</summary>
    public const string DismissNoticeAr = "إغلاقُ التنبيه يُثبِّت مَن أغلقه ومتى، ويُفسح المجالَ لتنبيهٍ جديدٍ عن الصنف نفسِه — فما دام التنبيهُ مفتوحًا لا يُرفع عنه تنبيهٌ ثانٍ. والإغلاقُ محلّيٌّ على هذا الجهاز.";

    /// <summary>حجمُ الصفحة المقروءة من الصندوق.</summary>
    public const int PageSize = 100;

    /// <summary>
    /// The inbox gateway both reads and closes stored alerts, while _computed only supplies raw
    /// data from which alerts are derived.
    /// </summary>
    private readonly IAlertInboxGateway _inbox;
    private readonly IAlertGateway _computed;
    private readonly IClock _clock;
    private readonly PosSession _session;
    private readonly ILogger<AlertsCenterViewModel> _logger;

    public AlertsCenterViewModel(IAlertInboxGateway inbox, IAlertGateway computed, IClock clock,
        PosSession session, ILogger<AlertsCenterViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(inbox);
        ArgumentNullException.ThrowIfNull(computed);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(logger);
        _inbox = inbox; _computed = computed; _clock = clock; _session = session; _logger = logger;
    }

    /// <summary>تنبيهاتٌ مسجّلة.</summary>
    public ObservableCollection<AlertInboxLine> Recorded { get; } = [];

    /// <summary>تنبيهاتٌ محسوبة.</summary>
    public ObservableCollection<AlertLine> Computed { get; } = [];

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _errorMessageAr = string.Empty;

    [ObservableProperty]
    private string _recordedSummaryAr = NoRecordedAr;

    [ObservableProperty]
    private string _computedSummaryAr = NoComputedAr;

    [ObservableProperty]
    private bool _isTruncated;

    /// <summary>نصُّ هذا الانقطاع.</summary>
    [ObservableProperty]
    private string _truncationAr = string.Empty;

    /// <summary>التنبيه المسجَّل المختار.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanDismiss))]
    private AlertInboxLine? _selectedRecorded;

    /// <summary>الإغلاق ممكن حين يكون تنبيهٌ مسجَّلٌ مختارًا. شرطُ الدخول موضعُه <see cref="DismissAsync"/> —
    /// تمكينُ الزرّ قرينةٌ للملاءمة لا شرطٌ صحيحٌ بمفرده.</summary>
    public bool CanDismiss => SelectedRecorded is not null;

    /// <summary>اقرأ الصندوقَ المسجَّل والتنبيهاتِ المحسوبةَ.</summary>
    [RelayCommand]
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // The finally block resets the busy flag even when cancellation escapes from either load
        // step.
        IsBusy = true;
        // Clearing here lets LoadComputedAsync tell, from an empty message, whether the stored
        // read failed during this same pass.
        ErrorMessageAr = string.Empty;
        try
        {
            // This order matters because the derived step picks its error text based on what the
            // stored step left behind.
            await LoadRecordedAsync(cancellationToken).ConfigureAwait(true);
            await LoadComputedAsync(cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadRecordedAsync(CancellationToken cancellationToken)
    {
        try
        {
            // At most PageSize rows come back, while OpenCount is the total number of open alerts,
            // which can be larger.
            var page = await _inbox.ReadOpenAsync(PageSize, cancellationToken).ConfigureAwait(true);
            // The clear runs only after a successful read, so a failed read leaves the previous
            // rows and summary on screen.
            Recorded.Clear();
            foreach (var row in page.Rows) { Recorded.Add(new AlertInboxLine(row)); }
            RecordedSummaryAr = page.OpenCount == 0 ? NoRecordedAr : string.Create(CultureInfo.InvariantCulture, $"مفتوحة: {page.OpenCount}");
            // If 250 alerts are open and 100 rows are shown, the flag is true and the text reads
            // "100 of 250". If 40 are open and 40 are shown, it stays false with empty text.
            IsTruncated = page.OpenCount > Recorded.Count;
            TruncationAr = IsTruncated ? string.Create(CultureInfo.InvariantCulture, $"تُعرَض {Recorded.Count} من {page.OpenCount}.") : string.Empty;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "alerts_center.recorded_read_failed");
            ErrorMessageAr = "تعذّر قراءة التنبيهات المسجَّلة.";
        }
    }

    private async Task LoadComputedAsync(CancellationToken cancellationToken)
    {
        try
        {
            var lowStock = await _computed.ReadLowStockAsync(cancellationToken).ConfigureAwait(true);
            var expiry = await _computed.ReadExpiryAsync(cancellationToken).ConfigureAwait(true);
            var health = await _computed.ReadBackupHealthAsync(cancellationToken).ConfigureAwait(true);

            // Backup warnings are judged against the current clock time in Unix milliseconds, so
            // the same health data can give different warnings at different times.
            var warnings = AlsaNor.Data.Backup.BackupHealthRules.Assess(_clock.UnixMillisecondsUtc(), health);
            Computed.Clear();
            foreach (var line in AlertComposition.All(lowStock, expiry, warnings)) { Computed.Add(line); }
            ComputedSummaryAr = Computed.Count == 0 ? NoComputedAr : string.Create(CultureInfo.InvariantCulture, $"العدد: {Computed.Count}");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "alerts_center.computed_read_failed");
            // If the stored read already failed, this replaces its message with a combined one.
            // Otherwise it shows a message for the derived read alone.
            ErrorMessageAr = ErrorMessageAr.Length == 0
                ? "تعذّر قراءة تنبيهات الرفوف."
                : "تعذّرت قراءة التنبيهات المسجَّلة وتنبيهات الرفوف معًا.";
        }
    }

    [RelayCommand]
    public async Task DismissAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        // The selection is checked here because the command can be invoked whatever CanDismiss
        // reports.
        if (SelectedRecorded is not { } line)
        {
            ErrorMessageAr = "اختر تنبيهًا مسجَّلًا أوّلًا.";
            return;
        }
        // Without a signed-in user there is no acting user to record, so the gateway is not
        // called.
        if (_session.User is null)
        {
            ErrorMessageAr = "سجّل الدخول أوّلًا.";
            return;
        }

        try
        {
            // The alert is identified by the selected row's Id, and the closing user comes from
            // the session.
            var closed = await _inbox.DismissAsync(line.Row.Id, _session.RequireActingAppUserId(), cancellationToken)
                .ConfigureAwait(true);
            // A false result means the gateway changed nothing. In that case the selection is kept
            // and no reload happens.
            if (!closed)
            {
                ErrorMessageAr = "لم يتغيّر شيء: التنبيه مُغلَقٌ أصلًا.";
                return;
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "alert.dismiss_failed");
            ErrorMessageAr = "تعذّر إغلاق التنبيه.";
            return;
        }

        // ترقيمُ الصندوق يتغيّر بعد الإغلاق — الاختيارُ القديمُ لم يعُد إشارةً صادقةً إلى صفٍّ في الصفحة.
        SelectedRecorded = null;
        // Reloading clears the error message and refills both lists, so the dismissed alert leaves
        // the open page.
        await LoadAsync(cancellationToken).ConfigureAwait(true);
    }
}
