using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Core;
using AlsaNor.Core.Export;
using AlsaNor.Core.Security;
using AlsaNor.Core.Time;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Reports;
using AlsaNor.Desktop.Security;
using AlsaNor.Desktop.Services;
using AlsaNor.Desktop.Session;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The reports screen. It has day, shift, top-selling, profitability, discrepancy, integrity,
/// theft-watch and controlled-register tabs. It also hosts the analytics, audit-log, attendance,
/// price-comparison and document-numbering tabs. Reading the reports asks for the owner's
/// approval. A loaded report prints without a second asking.
/// </summary>
public sealed partial class ReportsViewModel : ObservableObject, IExportableGrid
{
    /// <summary>The day-summary tab's position in the tab strip.</summary>
    public const int DayTabIndex = 0;

    /// <summary>The shift tab's position.</summary>
    public const int ShiftTabIndex = 1;

    /// <summary>The top-selling tab's position.</summary>
    public const int TopSellingTabIndex = 2;

    /// <summary>The batch profitability tab's position.</summary>
    public const int ProfitabilityTabIndex = 3;

    /// <summary>The stock-discrepancy tab's position.</summary>
    public const int DiscrepanciesTabIndex = 4;

    /// <summary>The data-integrity tab's position.</summary>
    public const int IntegrityTabIndex = 5;

    /// <summary>The theft-watch tab's position.</summary>
    public const int TheftTabIndex = 6;

    /// <summary>The controlled-drug register tab's position.</summary>
    public const int ControlledRegisterTabIndex = 7;

    /// <summary>The live-analytics tab's position.</summary>
    public const int AnalyticsTabIndex = 8;

    /// <summary>The audit-log tab's position.</summary>
    public const int AuditLogTabIndex = 9;

    /// <summary>The attendance-records tab's position.</summary>
    public const int AttendanceRecordsTabIndex = 10;

    /// <summary>The price-comparison tab's position.</summary>
    public const int PriceComparisonTabIndex = 11;

    /// <summary>The document-numbering tab's position.</summary>
    public const int DocumentNumberingTabIndex = 12;

    /// <summary>The most unresolved findings the integrity tab reads at once.</summary>
    public const int IntegrityFindingLimit = 100;

    /// <summary>The rank tabs page by this many rows each.</summary>
    public const int PageSize = 50;

    /// <summary>The profit disclaimer added under the profitability and top-selling sheets.</summary>
    public const string ProfitNoteAr = "الربح الإجمالي محسوب من سطور البيع ولا يخصم مرتجعات اليوم.";

    /// <summary>The profit disclaimer for a table that has no returns column.</summary>
    public const string UnnettedProfitNoteAr =
        "الربح محسوب من سطور البيع ولا يخصم المرتجعات، ولا تعرض هذه الصفحة عمود مرتجعات لتصحيحه.";

    /// <summary>The label of the shift's expected-cash line.</summary>
    public const string ExpectedCashLabelAr = "النقد المتوقّع";

    private readonly IReportsGateway _gateway;
    private readonly BusinessCalendar _calendar;
    private readonly IIntegrityCheckGateway _integrity;
    private readonly PermissionChecker _permissions;
    private readonly PosSession _session;
    private readonly ILogger<ReportsViewModel> _logger;
    /// <summary>
    /// Set by FillShift before the cash-book rows are built. Both the cash-book rows and ShiftSheet
    /// read it, so it must always describe the shift currently shown.
    /// </summary>
    private bool _shiftIsFrozen;
    /// <summary>
    /// Null until a day report has loaded. PrintDayAsync compares against it, so printing is
    /// refused until a day has been shown.
    /// </summary>
    private string? _loadedDayDate;

    /// <summary>
    /// Opens the reports view ready to load: the day, from and to dates are today, the register
    /// is on the current month.
    /// </summary>
    /// <exception cref="ArgumentNullException">Any dependency but the audit log is null.</exception>
    public ReportsViewModel(
        IReportsGateway gateway,
        IIntegrityCheckGateway integrity,
        PermissionChecker permissions,
        PosSession session,
        BusinessCalendar calendar,
        LiveAnalyticsViewModel liveAnalytics,
        AuditLogViewModel auditLog,
        AttendanceRecordsViewModel attendanceRecords,
        PriceComparisonViewModel priceComparison,
        DocumentNumberingViewModel documentNumbering,
        ILogger<ReportsViewModel> logger)
    {
        // The audit-log view model is assigned without a check, as the constructor's exception
        // note says. The other five tab view models and services are required.
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(integrity);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(calendar);
        ArgumentNullException.ThrowIfNull(liveAnalytics);
        ArgumentNullException.ThrowIfNull(logger);
        _gateway = gateway;
        _integrity = integrity;
        _permissions = permissions;
        _session = session;
        _calendar = calendar;
        LiveAnalytics = liveAnalytics;
        AuditLog = auditLog;
        AttendanceRecords = attendanceRecords ?? throw new ArgumentNullException(nameof(attendanceRecords));
        PriceComparison = priceComparison ?? throw new ArgumentNullException(nameof(priceComparison));
        DocumentNumbering = documentNumbering ?? throw new ArgumentNullException(nameof(documentNumbering));
        _logger = logger;
        // The register opens on the current local month — the month a pharmacist pulling the
        // register most often asks for — given through the same shop-time calendar every other
        // screen reads.
        DateTimeOffset now = calendar.LocalCalendarOf(calendar.NowUnixMs());
        // Year and month come from the shop-time calendar, not the machine clock. This keeps the
        // opening register month the same as the business month on the other screens.
        _registerYear = now.Year;
        _registerMonth = now.Month;
        // The range opens as the day: "today" is the first thing a pharmacist asks of a report
        // window, and a range that opened empty would read as an error rather than as blank.
        string today = calendar.BusinessDate();
        // All three dates start equal, so the first load reads a one-day range that matches the
        // day report.
        _dayDate = today;
        _fromDate = today;
        _toDate = today;
    }

    /// <summary>
    /// The prompt that asks for the owner's approval; when it is not set, approval is refused.
    /// </summary>
    public Func<Task<(Guid OwnerStaffId, string Pin)?>>? ApprovalPrompt { get; set; }

    /// <summary>Which tab is showing; the export reads it.</summary>
    [ObservableProperty]
    private int _selectedTabIndex;

    /// <summary>The day report's business date in <c>yyyy-MM-dd</c>.</summary>
    [ObservableProperty]
    private string _dayDate;

    /// <summary>The range's first business date in <c>yyyy-MM-dd</c>.</summary>
    [ObservableProperty]
    private string _fromDate;

    /// <summary>The range's last business date in <c>yyyy-MM-dd</c>.</summary>
    [ObservableProperty]
    private string _toDate;

    /// <summary>The controlled-drug register's year.</summary>
    [ObservableProperty]
    private int _registerYear;

    /// <summary>The controlled-drug register's month, 1 to 12.</summary>
    [ObservableProperty]
    private int _registerMonth;

    /// <summary>The last error, blank when there is none.</summary>
    [ObservableProperty]
    private string _errorMessageAr = string.Empty;

    /// <summary>The day report's nine totals, gross profit, cost of goods and the drawer-variance sum.</summary>
    public ObservableCollection<ReportFigureLine> DayFigures { get; } = [];

    /// <summary>Says when sessions are still open and the day's figures are not final.</summary>
    [ObservableProperty]
    private string _dayProvisionalAr = string.Empty;

    /// <summary>The day report's sessions; choosing one reads its shift report.</summary>
    public ObservableCollection<DaySessionLineRow> Sessions { get; } = [];

    /// <summary>The chosen session; choosing one reads its shift and cash-book reports.</summary>
    [ObservableProperty]
    private DaySessionLineRow? _selectedSession;

    /// <summary>The shift report's heading line — names its session.</summary>
    [ObservableProperty]
    private string _shiftHeadingAr = string.Empty;

    /// <summary>The shift is provisional — the session is still open.</summary>
    [ObservableProperty]
    private string _shiftProvisionalAr = string.Empty;

    /// <summary>
    /// The shift report's figures: cashier, business date, nine totals, opening float, expected
    /// and counted cash, and the variance with its reason.
    /// </summary>
    public ObservableCollection<ReportFigureLine> ShiftFigures { get; } = [];

    /// <summary>The chosen shift's cash-book lines.</summary>
    public ObservableCollection<ShiftCashBookRow> ShiftCashBook { get; } = [];

    /// <summary>Top-selling products in the range, one page at a time.</summary>
    public PagedReportSection<TopSellingItemLine> TopSelling { get; } = new();

    /// <summary>Batch-level profitability in the range, one page at a time.</summary>
    public PagedReportSection<BatchProfitLine> Profitability { get; } = new();

    /// <summary>The profit disclaimer printed under the two profit tables.</summary>
    public string ProfitNote => ProfitNoteAr;

    /// <summary>The unnetted disclaimer printed under the profitability table that has no returns column to correct.</summary>
    public string UnnettedProfitNote => UnnettedProfitNoteAr;

    /// <summary>Shortage lines awaiting an owner's approval.</summary>
    public ObservableCollection<StockDiscrepancyLine> UnapprovedDiscrepancies { get; } = [];

    /// <summary>Shortage lines already approved.</summary>
    public ObservableCollection<StockDiscrepancyLine> ApprovedDiscrepancies { get; } = [];

    /// <summary>Stock-count variance lines over the range.</summary>
    public ObservableCollection<StockCountVarianceLine> StockCountVariances { get; } = [];

    /// <summary>Stock-count variances grouped by counted section.</summary>
    public ObservableCollection<StockCountVarianceGroupLine> VarianceBySection { get; } = [];

    /// <summary>Stock-count variances grouped by counting user.</summary>
    public ObservableCollection<StockCountVarianceGroupLine> VarianceByCounter { get; } = [];

    /// <summary>Stock-count variances grouped by cash session.</summary>
    public ObservableCollection<StockCountVarianceGroupLine> VarianceByShift { get; } = [];

    /// <summary>The stock-count variance summary, blank until a range is read.</summary>
    [ObservableProperty]
    private string _stockCountVarianceSummaryAr = string.Empty;

    /// <summary>The data-integrity banner — counts the findings, blank when there are none.</summary>
    [ObservableProperty]
    private string _integrityBannerAr = string.Empty;

    /// <summary>The integrity summary line — the findings count, or the newest check.</summary>
    [ObservableProperty]
    private string _integritySummaryAr = string.Empty;

    /// <summary>Says when the finding limit cut the list short.</summary>
    [ObservableProperty]
    private string _integrityTruncatedAr = string.Empty;

    /// <summary>The outcome of the owner's last manual integrity pass.</summary>
    [ObservableProperty]
    private string _manualPassResultAr = string.Empty;

    /// <summary>The unresolved findings, capped at <see cref="IntegrityFindingLimit"/>.</summary>
    public ObservableCollection<IntegrityCheckLine> IntegrityFindings { get; } = [];

    /// <summary>The recent checks, newest first.</summary>
    public ObservableCollection<IntegrityCheckLine> IntegrityChecks { get; } = [];

    /// <summary>The theft-watch tab's sentence naming the signals that were weighed.</summary>
    [ObservableProperty]
    private string _weighedSignalsAr = string.Empty;

    /// <summary>
    /// The theft-watch tab's sentence naming the signals that could not be measured, and why;
    /// blank when every signal was measured.
    /// </summary>
    [ObservableProperty]
    private string _unmeasuredSignalsAr = string.Empty;

    /// <summary>The theft-watch tab's fixed sentence — a signal informs, the owner decides.</summary>
    [ObservableProperty]
    private string _theftContractAr = string.Empty;

    /// <summary>The staff signal table.</summary>
    public ObservableCollection<StaffSuspicionLine> StaffSuspicion { get; } = [];

    /// <summary>The controlled-drug register's rows for the chosen month.</summary>
    public ObservableCollection<ControlledRegisterLine> ControlledRegisterRows { get; } = [];

    /// <summary>The register's caveat banner — blank when the month's rows are whole and not empty.</summary>
    [ObservableProperty]
    private string _controlledRegisterCaveatAr = string.Empty;

    /// <summary>The view model behind the live-analytics tab.</summary>
    public LiveAnalyticsViewModel LiveAnalytics { get; }

    /// <summary>The view model behind the audit-log tab.</summary>
    public AuditLogViewModel AuditLog { get; }

    /// <summary>The view model behind the attendance-records tab.</summary>
    public AttendanceRecordsViewModel AttendanceRecords { get; }

    /// <summary>The view model behind the price-comparison tab.</summary>
    public PriceComparisonViewModel PriceComparison { get; }

    /// <summary>The view model behind the document-numbering tab.</summary>
    public DocumentNumberingViewModel DocumentNumbering { get; }

    /// <summary>Runs the integrity check without correcting anything.</summary>
    /// <param name="cancellationToken">Cancels the pass.</param>
    [RelayCommand]
    public Task RunIntegrityCheckAsync(CancellationToken cancellationToken = default)
    {
        // Same path as the repair command, but with autoCorrect false. The pass reports drifts and
        // leaves them uncorrected.
        return RunManualPassAsync(false, cancellationToken);
    }

    /// <summary>Runs the integrity check and corrects what it finds.</summary>
    /// <param name="cancellationToken">Cancels the pass.</param>
    [RelayCommand]
    public Task RunIntegrityRepairAsync(CancellationToken cancellationToken = default)
    {
        // The repair gesture. It asks for the same approval as the check and differs only in the
        // autoCorrect flag.
        return RunManualPassAsync(true, cancellationToken);
    }

    /// <summary>Reads the controlled-drug register for the chosen month, after the owner's approval.</summary>
    /// <param name="cancellationToken">Cancels the read.</param>
    [RelayCommand]
    public async Task LoadControlledRegisterAsync(CancellationToken cancellationToken = default)
    {
        // Cleared first, so a message from an earlier command never outlives a successful read.
        ErrorMessageAr = string.Empty;
        SignedInUser? owner = _session.User;
        if (owner is null)
        {
            ErrorMessageAr = "سجّل الدخول لعرض التقارير.";
            return;
        }

        // A missing ApprovalPrompt falls back to CancelledPrompt, so the read is refused rather
        // than let through without approval.
        PermissionGrant grant = await _permissions
            .RequireAsync(owner, PosPermission.ChangeSettings, ApprovalPrompt ?? CancelledPrompt)
            .ConfigureAwait(true);
        if (!grant.Granted)
        {
            ErrorMessageAr = string.IsNullOrEmpty(grant.MessageAr)
                ? "سجلّ المراقَبة يحتاج صلاحية المالك."
                : grant.MessageAr;
            return;
        }

        // Checked after approval and before the calendar is asked for a range. A month outside 1
        // to 12 or a year outside 2000 to 2200 never reaches LocalCalendarMonthRange.
        if (RegisterMonth is < 1 or > 12 || RegisterYear is < 2000 or > 2200)
        {
            ErrorMessageAr = "اختر سنةً وشهرًا صحيحين.";
            return;
        }

        ControlledRegister register;
        try
        {
            (long fromUtc, long toUtc) = _calendar.LocalCalendarMonthRange(RegisterYear, RegisterMonth);
            register = await _gateway.ReadControlledRegisterAsync(fromUtc, toUtc, cancellationToken)
                .ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            ErrorMessageAr = "تعذّرت قراءة سجلّ المراقَبة.";
            _logger.LogError(exception, "The controlled register could not be read");
            return;
        }

        // Cleared only after a successful read, so a failed read keeps the last register visible
        // instead of blanking it.
        ControlledRegisterRows.Clear();
        foreach (ControlledRegisterRow row in register.Rows)
        {
            ControlledRegisterRows.Add(new ControlledRegisterLine(
                _calendar.LocalCalendarOf(row.CollectedAtUtcMs).ToString("yyyy-MM-dd HH:mm",
                    System.Globalization.CultureInfo.InvariantCulture),
                row.PrescriptionNumber, row.PatientName, row.PatientPhone, row.ItemNameAr,
                row.QtyBase.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " " + ArabicUnitLabels.Base(row.BaseUnitCode),
                row.BatchNumbers, row.DispensedByName));
        }

        // Set after the rows, so the caveat always describes the rows now shown.
        ControlledRegisterCaveatAr = DescribeRegister(register);
    }

    /// <summary>The register's caveat: the cut-off list, or the empty month; blank otherwise.</summary>
    /// <param name="register">The read register.</param>
    /// <returns>The caveat sentence, empty when the month's rows are whole.</returns>
    internal static string DescribeRegister(ControlledRegister register)
    {
        ArgumentNullException.ThrowIfNull(register);
        // Truncation is checked before emptiness, so a cut-off list never also reads as an empty
        // month.
        if (register.Truncated)
        {
            return "السجلّ أطول من الحدّ المعروض — اقسم الشهر أو راجع السجلّ الكامل.";
        }

        // Blank only when there are rows and the list is whole.
        return register.Rows.Count == 0 ? "لم يُصرف دواءٌ مراقَبٌ في هذا الشهر." : string.Empty;
    }

    /// <summary>
    /// The owner's manual integrity pass; with <paramref name="autoCorrect"/> the drifts are
    /// corrected. After a successful pass the integrity tab is read again.
    /// </summary>
    /// <param name="autoCorrect">True to correct what the pass finds (the repair gesture).</param>
    /// <param name="cancellationToken">Cancels the pass.</param>
    private async Task RunManualPassAsync(bool autoCorrect, CancellationToken cancellationToken)
    {
        // Both the error and the previous pass result are cleared first, so a refused or failed
        // pass never shows an older outcome.
        ErrorMessageAr = string.Empty;
        ManualPassResultAr = string.Empty;
        SignedInUser? owner = _session.User;
        if (owner is null)
        {
            ErrorMessageAr = "سجّل الدخول لعرض التقارير.";
            return;
        }

        PermissionGrant grant = await _permissions
            .RequireAsync(owner, PosPermission.ChangeSettings, ApprovalPrompt ?? CancelledPrompt)
            .ConfigureAwait(true);
        if (!grant.Granted)
        {
            ErrorMessageAr = string.IsNullOrEmpty(grant.MessageAr) ? "فحص سلامة البيانات يحتاج صلاحية المالك." : grant.MessageAr;
            return;
        }

        try
        {
            // The token reaches the pass itself. The re-read below takes no token.
            ManualIntegrityPass pass = await _integrity.RunManualPassAsync(autoCorrect, cancellationToken).ConfigureAwait(true);
            ManualPassResultAr = DescribePass(pass);
            // After a pass the findings are read again, so the tab reflects what the pass found or
            // corrected. If the re-read throws, the pass result text stays set while the error is
            // shown too.
            IntegrityFindingsReport report = await _gateway.ReadIntegrityAsync(IntegrityFindingLimit).ConfigureAwait(true);
            FillIntegrity(report);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "integrity.manual_pass_failed");
            ErrorMessageAr = "تعذّر تشغيل الفحص.";
        }
    }

    private static string DescribePass(ManualIntegrityPass pass)
    {
        // Invariant culture keeps the count in Western digits, whatever the machine culture.
        string checks = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"فُحص {pass.BatchRowsChecked} صفًّا");
        // The rebuilt-balances clause is added only when the pass reports a count. When
        // BalancesRebuilt is null, nothing is said about balances.
        string rebuilt = pass.BalancesRebuilt is { } rebuiltCount
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $" وأُعيد اشتقاق {rebuiltCount} رصيدًا.")
            : string.Empty;
        // A clean pass reports "no differences" and gives no correction outcome, since there was
        // nothing to correct.
        if (pass.IsClean)
        {
            return checks + " — لا فروقات." + rebuilt;
        }

        string findings = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $" — فروقات دفعات: {pass.BatchDrifts} · أرصدة سالبة: {pass.NegativeBatches} · " +
            $"فروقات أرصدة زبائن: {pass.CustomerDrifts}");
        // The outcome follows what the pass reports as AutoCorrected, not the flag that was asked
        // for.
        string outcome = pass.AutoCorrected ? " — وصُحّحت." : " — لم تُصحَّح.";
        return checks + findings + outcome + rebuilt;
    }

    /// <summary>
    /// Reads every report tab after the owner's approval, then chooses the day's first session.
    /// </summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        ErrorMessageAr = string.Empty;
        SignedInUser? owner = _session.User;
        if (owner is null)
        {
            ErrorMessageAr = "سجّل الدخول لعرض التقارير.";
            return;
        }

        PermissionGrant grant = await _permissions
            .RequireAsync(owner, PosPermission.ChangeSettings, ApprovalPrompt ?? CancelledPrompt)
            .ConfigureAwait(true);
        if (!grant.Granted)
        {
            ErrorMessageAr = string.IsNullOrEmpty(grant.MessageAr) ? "عرض التقارير الإدارية يحتاج صلاحية المالك." : grant.MessageAr;
            return;
        }

        try
        {
            // The date is captured once, so the date recorded as loaded is exactly the date that
            // was read, even if the field is edited during the await.
            string dayDate = DayDate;
            DayReport day = await _gateway.ReadDayAsync(dayDate).ConfigureAwait(true);
            FillDay(day);
            // Recorded only after FillDay succeeds. A failed day read keeps the previous loaded
            // date, and printing stays tied to what is shown.
            _loadedDayDate = dayDate;
            // Range reports always restart at page 0, so reloading a new range resets the paging
            // of both rank tabs.
            ReportPage<TopSellingItemRow> topSellers = await _gateway.ReadTopSellersAsync(FromDate, ToDate, 0, PageSize).ConfigureAwait(true);
            FillTopSelling(topSellers);
            ReportPage<BatchProfitRow> batchProfit = await _gateway.ReadBatchProfitAsync(FromDate, ToDate, 0, PageSize).ConfigureAwait(true);
            FillProfitability(batchProfit);
            StockDiscrepancyReport discrepancies = await _gateway.ReadDiscrepanciesAsync(FromDate, ToDate).ConfigureAwait(true);
            FillDiscrepancies(discrepancies);
            StockCountVarianceReport variance = await _gateway.ReadStockCountVarianceAsync(FromDate, ToDate).ConfigureAwait(true);
            FillStockCountVariance(variance);
            TheftWatchReport theft = await _gateway.ReadTheftSignalsAsync(FromDate, ToDate).ConfigureAwait(true);
            FillTheftSignals(theft);
            IntegrityFindingsReport integrity = await _gateway.ReadIntegrityAsync(IntegrityFindingLimit).ConfigureAwait(true);
            FillIntegrity(integrity);
        }
        catch (ArgumentException exception)
        {
            ErrorMessageAr = "أدخل التواريخ بالصيغة yyyy-MM-dd.";
            _logger.LogWarning(exception, "The reports screen was asked for a range it could not read");
            return;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            ErrorMessageAr = "تعذّرت قراءة التقارير. أعد المحاولة أو راجع السجل.";
            _logger.LogError(exception, "The reports screen could not read its reports");
            return;
        }

        // Setting the session triggers OnSelectedSessionChanged, which reads that shift. FillDay
        // builds new row objects, so even the same first session counts as a change. With no
        // sessions it becomes null, and RefreshShiftAsync clears the shift tab.
        SelectedSession = Sessions.Count > 0 ? Sessions[0] : null;
    }

    /// <summary>Reads the chosen session's shift report and cash book.</summary>
    [RelayCommand]
    private async Task RefreshShiftAsync()
    {
        // The shift tab is emptied before any check. A cleared selection, or one from an earlier
        // day's list, leaves it blank rather than showing a stale shift.
        ShiftFigures.Clear();
        ShiftCashBook.Clear();
        ShiftHeadingAr = string.Empty;
        ShiftProvisionalAr = string.Empty;
        DaySessionLineRow? chosen = SelectedSession;
        // Contains rejects a selection that is no longer among the loaded sessions. That happens
        // after a reload replaced the rows.
        if (chosen is null || !Sessions.Contains(chosen))
        {
            return;
        }

        ShiftReport? shift;
        try
        {
            shift = await _gateway.ReadShiftAsync(chosen.CashSessionId).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            ErrorMessageAr = "تعذّرت قراءة تقرير الورديّة.";
            _logger.LogError(exception, "The shift report for {CashSessionId} could not be read", chosen.CashSessionId);
            return;
        }

        // A null report means the gateway found no session with this id. This is told apart from a
        // read failure.
        if (shift is null)
        {
            ErrorMessageAr = "لا توجد ورديّة بهذا الرقم.";
            return;
        }

        // Shift figures are filled before the cash book is read. A cash-book failure leaves the
        // figures on screen with only the cash-book error.
        FillShift(shift);
        try
        {
            CashBook? book = await _gateway.ReadCashBookAsync(chosen.CashSessionId).ConfigureAwait(true);
            if (book is not null)
            {
                foreach (CashBookLine line in book.Lines)
                {
                    // Each cash-book row carries whether the shift is frozen, which FillShift has
                    // just set.
                    ShiftCashBook.Add(new ShiftCashBookRow(line, _shiftIsFrozen));
                }
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            ErrorMessageAr = "تعذّرت قراءة دفتر نقد الورديّة.";
            _logger.LogError(exception, "The cash book for {CashSessionId} could not be read", chosen.CashSessionId);
        }
    }

    /// <summary>Prints the day report for <see cref="DayDate"/>.</summary>
    [RelayCommand]
    private async Task PrintDayAsync()
    {
        ErrorMessageAr = string.Empty;
        string dayDate = DayDate;
        // Only the day currently shown can print. An edited but unloaded date is refused, so the
        // printout never differs from the screen. No second approval is asked here.
        if (!string.Equals(dayDate, _loadedDayDate, StringComparison.Ordinal))
        {
            ErrorMessageAr = "اعرض تقرير هذا اليوم أولًا.";
            return;
        }

        try
        {
            PrintedDocument? document = await _gateway.ComposeDayAsync(dayDate).ConfigureAwait(true);
            // A null document means the day had no activity. This is not treated as a failure.
            if (document is null)
            {
                ErrorMessageAr = "لا توجد حركة في هذا اليوم، فلا يوجد تقرير لطباعته.";
                return;
            }

            await _gateway.PrintAsync(document).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            ErrorMessageAr = "تعذّرت طباعة تقرير اليوم. الأرقام ما زالت معروضة — أعد المحاولة.";
            _logger.LogError(exception, "The day pack for {BusinessDate} could not be printed", DayDate);
        }
    }

    /// <summary>Prints the chosen session's shift report.</summary>
    [RelayCommand]
    private async Task PrintShiftAsync()
    {
        ErrorMessageAr = string.Empty;
        DaySessionLineRow? chosen = SelectedSession;
        if (chosen is null)
        {
            ErrorMessageAr = "اختر الورديّة أولًا.";
            return;
        }

        // A selection that is not in the loaded list is refused, so a shift from an earlier load
        // is never printed.
        if (!Sessions.Contains(chosen))
        {
            ErrorMessageAr = "اعرض التقارير أولًا.";
            return;
        }

        try
        {
            PrintedDocument? document = await _gateway.ComposeShiftAsync(chosen.CashSessionId).ConfigureAwait(true);
            if (document is null)
            {
                ErrorMessageAr = "لا توجد ورديّة بهذا الرقم.";
                return;
            }

            await _gateway.PrintAsync(document).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            ErrorMessageAr = "تعذّرت طباعة تقرير الورديّة. الأرقام ما زالت معروضة — أعد المحاولة.";
            _logger.LogError(exception, "The shift report for {CashSessionId} could not be printed", chosen.CashSessionId);
        }
    }

    [RelayCommand(CanExecute = nameof(CanShowNextTopSellingPage))]
    private async Task NextTopSellingPageAsync()
    {
        // The same test as CanShowNextTopSellingPage is repeated here, so a direct call cannot
        // step past the last page.
        if (!TopSelling.HasMore)
        {
            return;
        }

        await ReadTopSellingPageAsync(TopSelling.PageIndex + 1).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanShowPreviousTopSellingPage))]
    private async Task PreviousTopSellingPageAsync()
    {
        // Page indexes never go below 0.
        if (TopSelling.PageIndex <= 0)
        {
            return;
        }

        await ReadTopSellingPageAsync(TopSelling.PageIndex - 1).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanShowNextProfitabilityPage))]
    private async Task NextProfitabilityPageAsync()
    {
        if (!Profitability.HasMore)
        {
            return;
        }

        await ReadProfitabilityPageAsync(Profitability.PageIndex + 1).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanShowPreviousProfitabilityPage))]
    private async Task PreviousProfitabilityPageAsync()
    {
        if (Profitability.PageIndex <= 0)
        {
            return;
        }

        await ReadProfitabilityPageAsync(Profitability.PageIndex - 1).ConfigureAwait(true);
    }

    private bool CanShowNextTopSellingPage()
    {
        return TopSelling.HasMore;
    }

    private bool CanShowPreviousTopSellingPage()
    {
        return TopSelling.PageIndex > 0;
    }

    private bool CanShowNextProfitabilityPage()
    {
        return Profitability.HasMore;
    }

    private bool CanShowPreviousProfitabilityPage()
    {
        return Profitability.PageIndex > 0;
    }

    private async Task ReadTopSellingPageAsync(int pageIndex)
    {
        // On failure the previous page stays shown, and paging state is unchanged.
        ErrorMessageAr = string.Empty;
        try
        {
            ReportPage<TopSellingItemRow> page = await _gateway.ReadTopSellersAsync(FromDate, ToDate, pageIndex, PageSize).ConfigureAwait(true);
            FillTopSelling(page);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            ErrorMessageAr = "تعذّرت قراءة صفحة الأكثر مبيعًا.";
            _logger.LogError(exception, "Page {PageIndex} of the top sellers report could not be read", pageIndex);
        }
    }

    private async Task ReadProfitabilityPageAsync(int pageIndex)
    {
        ErrorMessageAr = string.Empty;
        try
        {
            ReportPage<BatchProfitRow> page = await _gateway.ReadBatchProfitAsync(FromDate, ToDate, pageIndex, PageSize).ConfigureAwait(true);
            FillProfitability(page);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            ErrorMessageAr = "تعذّرت قراءة صفحة الربحية.";
            _logger.LogError(exception, "Page {PageIndex} of the batch profitability report could not be read", pageIndex);
        }
    }

    private void FillDay(DayReport day)
    {
        DayFigures.Clear();
        // The order is fixed: the nine totals, then gross profit, cost of goods and the
        // drawer-variance sum. Twelve lines in all.
        AppendNine(DayFigures, day.Totals);
        DayFigures.Add(MoneyLine("الربح الإجمالي", day.GrossProfitMinor));
        DayFigures.Add(MoneyLine("تكلفة البضاعة المباعة", day.CostOfGoodsMinor));
        DayFigures.Add(MoneyLine("إجمالي فروقات الأدراج", day.DrawerVarianceMinor));
        // Zero or a negative count of open sessions leaves the note blank.
        DayProvisionalAr = day.OpenSessionCount <= 0
            ? string.Empty
            : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"ورديات ما زالت مفتوحة: {day.OpenSessionCount} — الأرقام غير نهائية");
        // Sessions are rebuilt as new row objects on every load. Because of this, the selection
        // set afterwards is always seen as a change.
        Sessions.Clear();
        foreach (DaySessionLine line in day.Sessions)
        {
            Sessions.Add(new DaySessionLineRow(line));
        }
    }

    private void FillShift(ShiftReport shift)
    {
        // Stored for later use: the cash-book rows and the export both read it after this method
        // returns.
        _shiftIsFrozen = shift.IsFrozen;
        ShiftHeadingAr = shift.IsFrozen
            ? "تقرير إغلاق الورديّة: " + shift.SessionNumber
            : "تقرير الورديّة: " + shift.SessionNumber;
        ShiftProvisionalAr = shift.IsFrozen ? string.Empty : "الوردية ما زالت مفتوحة — الأرقام غير نهائية";
        ShiftFigures.Clear();
        ShiftFigures.Add(new ReportFigureLine("الكاشير", shift.OpenedByDisplayName));
        ShiftFigures.Add(new ReportFigureLine("اليوم المحاسبي", shift.BusinessDate));
        AppendNine(ShiftFigures, shift.Totals);
        ShiftFigures.Add(MoneyLine("الرصيد الافتتاحي", shift.OpeningFloatMinor));
        ShiftFigures.Add(MoneyLine(ExpectedCashLabelAr, shift.ExpectedCashMinor));
        // An uncounted drawer shows a "not counted yet" text instead of zero, so it never reads as
        // a counted empty drawer.
        ShiftFigures.Add(shift.CountedCashMinor is { } counted
            ? MoneyLine("النقد المعدود", counted)
            : new ReportFigureLine("النقد المعدود", "لم يُحتسب بعد"));
        // The variance line appears only when the report has a value, and its label is chosen from
        // the printed text.
        if (shift.VarianceMinor is { } variance)
        {
            // The label is chosen from the printed whole-dinar text, not the raw milli value. A
            // variance that prints as "0" is labelled neutral, even if its milli value is not
            // zero.
            string printed = MoneyText.FormatWholeDinars(Money.FromMilli(variance));
            ShiftFigures.Add(new ReportFigureLine(VarianceLabel(printed), printed));
        }

        if (!string.IsNullOrWhiteSpace(shift.VarianceReason))
        {
            ShiftFigures.Add(new ReportFigureLine("سبب الفرق", shift.VarianceReason));
        }
    }

    private void FillTopSelling(ReportPage<TopSellingItemRow> page)
    {
        List<TopSellingItemLine> lines = new(page.Rows.Count);
        foreach (TopSellingItemRow row in page.Rows)
        {
            lines.Add(new TopSellingItemLine(row));
        }

        // Can-execute is re-evaluated after Fill, so the paging buttons follow the page index and
        // HasMore that were just stored.
        TopSelling.Fill(lines, page.PageIndex, page.HasMore);
        NextTopSellingPageCommand.NotifyCanExecuteChanged();
        PreviousTopSellingPageCommand.NotifyCanExecuteChanged();
    }

    private void FillProfitability(ReportPage<BatchProfitRow> page)
    {
        List<BatchProfitLine> lines = new(page.Rows.Count);
        foreach (BatchProfitRow row in page.Rows)
        {
            lines.Add(new BatchProfitLine(row));
        }

        Profitability.Fill(lines, page.PageIndex, page.HasMore);
        NextProfitabilityPageCommand.NotifyCanExecuteChanged();
        PreviousProfitabilityPageCommand.NotifyCanExecuteChanged();
    }

    private void FillDiscrepancies(StockDiscrepancyReport report)
    {
        UnapprovedDiscrepancies.Clear();
        foreach (StockDiscrepancyRow row in report.Unapproved)
        {
            UnapprovedDiscrepancies.Add(new StockDiscrepancyLine(row));
        }

        ApprovedDiscrepancies.Clear();
        foreach (StockDiscrepancyRow row in report.Approved)
        {
            ApprovedDiscrepancies.Add(new StockDiscrepancyLine(row));
        }
    }

    private void FillStockCountVariance(StockCountVarianceReport report)
    {
        // Each group list is cleared and refilled. A group absent from the new report leaves no
        // stale row behind.
        static void Fill(ObservableCollection<StockCountVarianceGroupLine> target, IReadOnlyList<StockCountVarianceGroup> groups)
        {
            target.Clear();
            foreach (StockCountVarianceGroup group in groups)
            {
                target.Add(new StockCountVarianceGroupLine(group));
            }
        }

        StockCountVariances.Clear();
        foreach (StockCountVarianceRow row in report.Lines)
        {
            StockCountVariances.Add(new StockCountVarianceLine(row));
        }

        Fill(VarianceBySection, report.BySection);
        Fill(VarianceByCounter, report.ByCounter);
        Fill(VarianceByShift, report.ByShift);
        // The value is shown in fils with its sign, using N0 in invariant culture. For example,
        // 12345 prints as "12,345".
        StockCountVarianceSummaryAr = report.Lines.Count != 0
            ? string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"فروقات جرد: {report.Lines.Count} سطرًا، " +
                $"بقيمة {report.TotalVarianceValueMinor:N0} فلسًا (بالإشارة).")
            : "لا فروقات جرد مرحَّلة في هذه المدّة.";
    }

    private void FillTheftSignals(TheftWatchReport report)
    {
        StaffSuspicion.Clear();
        foreach (StaffSuspicionRow row in report.Staff)
        {
            StaffSuspicion.Add(new StaffSuspicionLine(row));
        }

        List<string> weighed = [];
        foreach (TheftSignal signal in report.MeasuredSignals)
        {
            weighed.Add(TheftSignalPolicy.LabelOf(signal));
        }

        // The total counts measured and unmeasured signals together. For example, 7 measured and 2
        // unmeasured give "7 of 9".
        int total = report.MeasuredSignals.Count + report.UnmeasuredSignals.Count;
        WeighedSignalsAr = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"الإشارات الموزونة فعلاً: {report.MeasuredSignals.Count} من {total} — {string.Join(" · ", weighed)}.");

        List<string> unmeasured = [];
        foreach (TheftSignal signal in report.UnmeasuredSignals)
        {
            unmeasured.Add(string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"«{TheftSignalPolicy.LabelOf(signal)}» — {TheftSignalPolicy.UnmeasuredReasonAr(signal)}"));
        }

        // The unmeasured sentence is blank only when every signal was measured.
        UnmeasuredSignalsAr = unmeasured.Count == 0
            ? string.Empty
            : "إشارتان من التسع غير مقيستين، وصفرهما لا يعني البراءة: " + string.Join(" ", unmeasured);
        TheftContractAr = "الإشارة تُعلِم، والمالك يقرّر: لا شيء هنا يتّهم أحداً ولا يمنع أحداً من العمل. الأوزان والعتبات ثابتة في هذا الإصدار ولا يضبطها المالك — شاشةٌ يضبط المالك أوزانها تُخبره بما ضبطها عليه.";
    }

    private void FillIntegrity(IntegrityFindingsReport report)
    {
        IntegrityFindings.Clear();
        foreach (IntegrityCheckRow row in report.Findings.Rows)
        {
            IntegrityFindings.Add(new IntegrityCheckLine(row));
        }

        IntegrityChecks.Clear();
        foreach (IntegrityCheckRow row in report.RecentChecks)
        {
            IntegrityChecks.Add(new IntegrityCheckLine(row));
        }

        // HasMore means the gateway held more than IntegrityFindingLimit unresolved findings. The
        // list shows at most 100.
        IntegrityTruncatedAr = report.Findings.HasMore
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"القائمة مقتطعة عند {IntegrityFindingLimit} — هناك فروقات أقدم لم تُعرض.")
            : string.Empty;
        // The banner counts the findings shown, so it tops out at IntegrityFindingLimit. The
        // truncation line says when there are more.
        if (IntegrityFindings.Count > 0)
        {
            string count = IntegrityFindings.Count.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
            IntegrityBannerAr = "فحوصات سلامة بها فروقات: " + count + " — التفصيل في تبويب «سلامة البيانات».";
            IntegritySummaryAr = "فحوصات بها فروقات: " + count + ".";
            return;
        }

        IntegrityBannerAr = string.Empty;
        // Checks are read newest first, so index 0 is the latest check.
        IntegritySummaryAr = IntegrityChecks.Count > 0
            ? "آخر فحص: " + IntegrityChecks[0].WhenText + " — لا فروقات مسجّلة."
            : "لم يُسجَّل أي فحص بعد.";
    }

    private static void AppendNine(ObservableCollection<ReportFigureLine> lines, ShiftTotals totals)
    {
        lines.Add(MoneyLine("إجمالي المبيعات", totals.TotalSalesMinor));
        lines.Add(MoneyLine("مبيعات نقدية", totals.CashSalesMinor));
        lines.Add(MoneyLine("مبيعات بطاقة", totals.CardSalesMinor));
        lines.Add(MoneyLine("مبيعات آجلة", totals.CreditSalesMinor));
        lines.Add(MoneyLine("المرتجعات", totals.RefundsMinor));
        lines.Add(MoneyLine("إيداعات", totals.PayInsMinor));
        lines.Add(MoneyLine("سحوبات", totals.PayOutsMinor));
        lines.Add(MoneyLine("تحصيل ديون", totals.CustomerPaymentsMinor));
        lines.Add(new ReportFigureLine("عدد الفواتير", totals.SalesCount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)));
    }

    private static ReportFigureLine MoneyLine(string labelAr, long milli)
    {
        return new ReportFigureLine(labelAr, MoneyText.FormatWholeDinars(Money.FromMilli(milli)));
    }

    /// <summary>
    /// Works on the formatted text. A leading '-' means a shortage, exactly "0" is neutral, and
    /// anything else is a surplus.
    /// </summary>
    private static string VarianceLabel(string printedVariance)
    {
        if (printedVariance.StartsWith('-'))
        {
            return "الفرق (عجز)";
        }

        return string.Equals(printedVariance, "0", StringComparison.Ordinal) ? "الفرق" : "الفرق (زيادة)";
    }

    /// <summary>
    /// Any change of selection, including to null, reloads or clears the shift tab.
    /// </summary>
    partial void OnSelectedSessionChanged(DaySessionLineRow? value)
    {
        RefreshShiftCommand.Execute(null);
    }

    /// <summary>
    /// A missing prompt is a refusal, not a bypass: with nothing wired the approval is cancelled
    /// at once.
    /// </summary>
    private static Task<(Guid OwnerStaffId, string Pin)?> CancelledPrompt()
    {
        return Task.FromResult<(Guid OwnerStaffId, string Pin)?>(null);
    }

    /// <summary>
    /// The selected tab's sheet, or null when the tab holds nothing — the save path tells the
    /// pharmacist instead of exporting titles and headers with no rows. The sections build their
    /// own sheets; this dispatches.
    /// </summary>
    public ExportSheet? BuildExportSheet()
    {
        // Tabs from theft-watch onward, including the hosted view models, give no sheet, and the
        // save path reports that.
        return SelectedTabIndex switch
        {
            DayTabIndex => DaySheet(),
            ShiftTabIndex => ShiftSheet(),
            TopSellingTabIndex => TopSellingSheet(),
            ProfitabilityTabIndex => ProfitabilitySheet(),
            DiscrepanciesTabIndex => DiscrepancySheet(),
            IntegrityTabIndex => IntegritySheet(),
            _ => null,
        };
    }

    private ExportSheet? ShiftSheet()
    {
        if (ShiftFigures.Count == 0)
        {
            return null;
        }

        ExportSheet sheet = new("تقرير الورديّة", ["البند", "القيمة"]);
        foreach (ReportFigureLine line in ShiftFigures)
        {
            // The expected cash still moves while the session is open, so an open shift's saved
            // copy leaves it out.
            if (_shiftIsFrozen == false && line.LabelAr == ExpectedCashLabelAr)
            {
                continue;
            }

            sheet.Add(ExportCell.Of(line.LabelAr), ExportCell.Of(line.ValueText));
        }

        if (_shiftIsFrozen == false)
        {
            sheet.NotesAr.Add("الوردية ما زالت مفتوحة — النقد المتوقّع لا يُصدَّر قبل تسليم العدّ.");
        }

        return sheet;
    }

    private ExportSheet? DaySheet()
    {
        // The day sheet is null when nothing is loaded. FigureSheet also returns null when only
        // the session list has rows.
        return DayFigures.Count == 0 && Sessions.Count == 0
            ? null
            : FigureSheet("تقرير اليوم", DayFigures);
    }

    private static ExportSheet? FigureSheet(string titleAr, System.Collections.ObjectModel.ObservableCollection<ReportFigureLine> figures)
    {
        if (figures.Count == 0)
        {
            return null;
        }

        ExportSheet sheet = new(titleAr, ["البند", "القيمة"]);
        foreach (ReportFigureLine line in figures)
        {
            sheet.Add(ExportCell.Of(line.LabelAr), ExportCell.Of(line.ValueText));
        }

        return sheet;
    }

    private ExportSheet? TopSellingSheet()
    {
        if (TopSelling.Rows.Count == 0)
        {
            return null;
        }

        // The cost column uses Count with the raw minor value, matching its fils header. Revenue
        // and profit use Money.
        ExportSheet sheet = new("الأكثر مبيعًا", ["الرمز", "الصنف", "الكمية", "العلب", "الإيراد (د.ع)", "الكلفة (فلس)", "الربح (د.ع)", "عدد البيعات"]);
        foreach (TopSellingItemLine line in TopSelling.Rows)
        {
            sheet.Add(
                ExportCell.Of(line.Sku),
                ExportCell.Of(line.ItemNameAr),
                ExportCell.Count(line.Row.QtySoldBase),
                ExportCell.Count(line.Row.PacksSoldDisplay),
                ExportCell.Money(line.Row.RevenueMinor),
                ExportCell.Count(line.Row.CostMinor),
                ExportCell.Money(line.Row.GrossProfitMinor),
                ExportCell.Count(line.Row.SaleCount));
        }

        // The profit note is added only after rows exist. An empty tab never gets here.
        sheet.NotesAr.Add(ProfitNoteAr);
        return sheet;
    }

    private ExportSheet? ProfitabilitySheet()
    {
        if (Profitability.Rows.Count == 0)
        {
            return null;
        }

        ExportSheet sheet = new("الربحية", ["الصنف", "الدفعة", "تاريخ الانتهاء", "الكمية", "الإيراد (د.ع)", "الكلفة (فلس)", "الربح (د.ع)", "الهامش"]);
        foreach (BatchProfitLine line in Profitability.Rows)
        {
            sheet.Add(
                ExportCell.Of(line.ItemNameAr),
                ExportCell.Of(line.BatchNo),
                ExportCell.Of(line.ExpiryDate),
                ExportCell.Count(line.Row.QtySoldBase),
                ExportCell.Money(line.Row.RevenueMinor),
                ExportCell.Count(line.Row.CostMinor),
                ExportCell.Money(line.Row.GrossProfitMinor),
                ExportCell.Of(line.MarginText));
        }

        sheet.NotesAr.Add(ProfitNoteAr);
        return sheet;
    }

    private ExportSheet? DiscrepancySheet()
    {
        if (UnapprovedDiscrepancies.Count == 0 && ApprovedDiscrepancies.Count == 0)
        {
            return null;
        }

        ExportSheet sheet = new("فروقات المخزون", ["الموافقة", "التاريخ", "الصنف", "الدفعة", "الفرق", "السبب", "ملاحظات"]);
        // The local function adds rows to the sheet declared just above it.
        void Append(string stateAr, System.Collections.ObjectModel.ObservableCollection<StockDiscrepancyLine> lines)
        {
            foreach (StockDiscrepancyLine line in lines)
            {
                sheet.Add(
                    ExportCell.Of(stateAr),
                    ExportCell.Of(line.BusinessDate),
                    ExportCell.Of(line.ItemNameAr),
                    ExportCell.Of(line.BatchNo),
                    ExportCell.Count(line.Row.QtyDelta),
                    ExportCell.Of(line.ReasonAr),
                    ExportCell.Of(line.Notes));
            }
        }

        // Unapproved lines come first, and each row is marked with its approval state in the first
        // column.
        Append("بلا موافقة", UnapprovedDiscrepancies);
        Append("بموافقة", ApprovedDiscrepancies);
        return sheet;
    }

    private ExportSheet? IntegritySheet()
    {
        if (IntegrityChecks.Count == 0 && IntegrityFindings.Count == 0)
        {
            return null;
        }

        ExportSheet sheet = new("سلامة البيانات", ["الوقت", "الفحص", "السبب", "النتيجة"]);
        // Only the recent checks are written as rows. The null test above also passes when only
        // findings exist.
        foreach (IntegrityCheckLine line in IntegrityChecks)
        {
            sheet.Add(ExportCell.Of(line.WhenText), ExportCell.Of(line.CheckTypeAr), ExportCell.Of(line.TriggerAr), ExportCell.Of(line.ResultAr));
        }

        return sheet;
    }
}
