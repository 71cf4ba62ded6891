/*
 * Lets the owner edit one employee's file, weekly rota, attendance-kiosk identity and devices,
 * monthly attendance sheet, discipline, cash advances and payslips. Every read and write goes
 * through the staff gateway, and the results are copied into observable collections and Arabic
 * status text for the view. Changing SelectedEmployee is what drives the screen: it clears the
 * payslip and device state, fills the file fields, and starts a background read of the rota,
 * discipline and advance balance. Kiosk panels match against the in-memory KioskIdentities list,
 * so after any identity change the list is read again. Commands set ErrorMessageAr or
 * StatusMessageAr rather than throwing, except that cancellation is rethrown.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Attendance.Devices;
using AlsaNor.Core.Attendance;
using AlsaNor.Data.Hr;
using AlsaNor.Desktop.Session;
using AlsaNor.Hardware.Printing;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// شاشة الموظفين: الملف والأجر والدوام الأسبوعي والحضور والانضباط والسلف والكشوف.
/// <para>
/// الشاشة لا تحسب بنفسها: تقرأ وتكتب عبر <see cref="IStaffGateway"/>، وتعرض ما يعود منها.
/// </para>
/// </summary>
public sealed partial class StaffViewModel : ObservableObject
{
    /// <summary>
    /// Single data source for the screen; every command that persists or reads anything calls
    /// through this gateway.
    /// </summary>
    private readonly IStaffGateway _gateway;
    /// <summary>
    /// Supplies the signed-in user id that write commands pass as the actor, and the open cash
    /// session that advances are drawn from.
    /// </summary>
    private readonly PosSession _session;
    /// <summary>
    /// Only used by PrintPayslipAsync, after the gateway has composed the payslip document.
    /// </summary>
    private readonly IReceiptPrinter _printer;
    private readonly ILogger<StaffViewModel> _logger;

    /// <summary>معرّف آخر كشفٍ أُصدر — الطباعة متاحة ما دام موجودًا.</summary>
    private Guid? _issuedPayslipId;

    /// <summary>قائمة الموظفين.</summary>
    public ObservableCollection<StaffRow> Employees { get; } = new();

    /// <summary>
    /// أنواع الأجر المتاحة للاختيار — الكود المخزَّن في قاعدة البيانات، والاسم للعرض.
    /// </summary>
    public ObservableCollection<WageTypeChoice> WageTypes { get; } = new();

    /// <summary>
    /// Setting this runs OnSelectedEmployeeChanged, which resets the dependent panels and starts
    /// the per-employee reads; most commands return early when it is null.
    /// </summary>
    [ObservableProperty] private StaffRow? _selectedEmployee;
    /// <summary>
    /// Set only while LoadAsync reads the employee and shift lists; the later kiosk-identity
    /// refresh runs after it has been cleared.
    /// </summary>
    [ObservableProperty] private bool _isBusy;
    /// <summary>
    /// Most commands blank this before validating, so a message left over from an earlier command
    /// does not sit beside a new result.
    /// </summary>
    [ObservableProperty] private string _errorMessageAr = string.Empty;
    [ObservableProperty] private string _statusMessageAr = string.Empty;

    /// <summary>حقول ملف الموظف.</summary>
    [ObservableProperty] private string _jobTitle = string.Empty;
    /// <summary>
    /// Sent unchanged with JobTitle by SaveEmploymentAsync; filled from the selected employee's
    /// file.
    /// </summary>
    [ObservableProperty] private string _departmentAr = string.Empty;

    /// <summary>الأجر الأساسي — نص حرّ، يُقرأ بـ<c>MoneyEntry</c>.</summary>
    [ObservableProperty] private string _baseWageText = string.Empty;

    /// <summary>
    /// Matched by exact ordinal code when an employee is selected; stays null if the stored code is
    /// not among StaffWageTypes.All, and SaveEmploymentAsync then refuses to save.
    /// </summary>
    [ObservableProperty] private WageTypeChoice? _selectedWageType;

    /// <summary>ما يراه صاحب المحل عن الرمز السري — أبدًا لا الرمز نفسه.</summary>
    [ObservableProperty] private string _pinStatusAr = string.Empty;

    /// <summary>
    /// هويات جهاز الحضور وحالة ربطها — كلها، لا المرتبط وحده.
    /// </summary>
    public ObservableCollection<KioskIdentityRow> KioskIdentities { get; } = new();

    /// <summary>نصّ واحد يقول المرتبط وحاله.</summary>
    [ObservableProperty] private string _kioskLinkStatusAr = string.Empty;

    /// <summary>
    /// Target of the link, unlink and PIN commands; it is independent of SelectedEmployee, so a row
    /// can be linked to whichever employee is selected.
    /// </summary>
    [ObservableProperty] private KioskIdentityRow? _selectedKioskIdentity;

    /// <summary>
    /// حضور الموظف: كشفٌ شهري من بصمات جهاز الحضور.
    /// </summary>
    public ObservableCollection<AttendanceSheetRow> AttendanceSheet { get; } = new();

    /// <summary>شهر الكشف المعروض — سنته.</summary>
    private int _sheetYear;

    /// <summary>شهر الكشف المعروض — رقمه (١..١٢).</summary>
    private int _sheetMonth;

    /// <summary>أوّل شهرٍ قرأه الكشف — لا يتعدّاه «الشهر التالي».</summary>
    private int _sheetCeilingYear;

    /// <summary>
    /// Month half of the ceiling pair; SheetNextMonthAsync compares the displayed year and month
    /// against this pair and stops at it.
    /// </summary>
    private int _sheetCeilingMonth;

    /// <summary>
    /// Arabic month label from StaffArabic.Month for the sheet now shown; it is only set after a
    /// successful read.
    /// </summary>
    [ObservableProperty] private string _sheetMonthAr = string.Empty;

    /// <summary>خلاصة الشهر تحت الكشف: أيام الحضور، والوصولات المتأخّرة، ومجموع التأخير.</summary>
    [ObservableProperty] private string _sheetSummaryAr = string.Empty;

    /// <summary>
    /// غطاء الدوام: كم وصولًا قيس بدوامٍ مسجَّل، وكم لم يُقَس فلم يدخل في الأرقام.
    /// </summary>
    [ObservableProperty] private string _sheetCoverageAr = string.Empty;

    /// <summary>تشغيل هوية الحضور المرتبطة أو إيقافها — النص على الزر يُحدَّث مع اختيار الموظف.</summary>
    [ObservableProperty] private string _kioskToggleLabelAr = RetireLabelAr;

    /// <summary>الرمز أربعة إلى اثني عشر رقمًا — القيد الموحَّد لرموز جهاز الحضور.</summary>
    public const string KioskPinRuleAr = "الرمز أربعة إلى اثني عشر رقمًا، أرقامًا فقط.";

    /// <summary>رمز هوية الحضور المكتوب — يُفرَّغ بعد الاستعمال.</summary>
    [ObservableProperty] private string _kioskPin = string.Empty;

    /// <summary>
    /// صفوف الدوام الأسبوعي للموظف المختار، يومًا بيوم.
    /// </summary>
    public ObservableCollection<RotaDayRow> Rota { get; } = new();

    /// <summary>الشِّفتات المتاحة للإسناد.</summary>
    public ObservableCollection<WorkShiftListing> Shifts { get; } = new();

    /// <summary>
    /// Together with SelectedShift and SelectedEmployee, picks which weekday AssignShiftAsync
    /// writes; ClearRotaDayAsync needs only this and the employee.
    /// </summary>
    [ObservableProperty] private RotaDayRow? _selectedRotaDay;
    /// <summary>
    /// Also the row EditShiftAsync updates, using its Id with the values typed into the shift
    /// fields.
    /// </summary>
    [ObservableProperty] private WorkShiftListing? _selectedShift;

    /// <summary>الأجهزة المسجّلة لهوية الحضور المختارة، بما فيها الملغاة.</summary>
    public ObservableCollection<EnrolledDeviceRow> EnrolledDevices { get; } = new();

    /// <summary>حالة قائمة الأجهزة.</summary>
    [ObservableProperty] private string _devicesStatusAr = string.Empty;

    /// <summary>
    /// Row RevokeDeviceAsync acts on; OnSelectedEmployeeChanged resets it to null so a device of
    /// the previous employee cannot be revoked by mistake.
    /// </summary>
    [ObservableProperty] private EnrolledDeviceRow? _selectedDevice;

    /// <summary>بداية فترة الكشف — تاريخ بالسنة الميلادية.</summary>
    [ObservableProperty] private string _periodStart = string.Empty;

    /// <summary>نهاية فترة الكشف (ضمنية).</summary>
    [ObservableProperty] private string _periodEnd = string.Empty;

    /// <summary>خصم السلفة — فارغ أو صفر = لا خصم. نص حرّ يُقرأ بـ<c>MoneyEntry</c>.</summary>
    [ObservableProperty] private string _advanceDeductionText = string.Empty;

    /// <summary>المكافأة — فارغة أو صفر = لا مكافأة.</summary>
    [ObservableProperty] private string _bonusText = string.Empty;

    /// <summary>
    /// معادلة الكشف كاملة:
    /// أساسي − خصومات + إضافات = صافٍ، بالدينار.
    /// </summary>
    [ObservableProperty] private string _payslipEquationAr = string.Empty;

    /// <summary>حالة الكشف بعد الإصدار.</summary>
    [ObservableProperty] private string _payslipStatusAr = string.Empty;

    /// <summary>بنود الكشف المُصدَر كما قُرئت منه.</summary>
    public ObservableCollection<PayslipLineRow> PayslipLines { get; } = new();

    /// <summary>هل يمكن طباعة الكشف المُصدَر.</summary>
    public bool CanPrintPayslip => _issuedPayslipId is not null;

    // ───── الانضباط والسلف ─────
    /// <summary>سجلّ الانضباط للموظف المختار — قراءة فقط، يُعاد بناؤه بعد كل إجراء.</summary>
    public ObservableCollection<DisciplineRow> Discipline { get; } = new();

    /// <summary>درجات الانضباط المتاحة للاختيار.</summary>
    public IReadOnlyList<CodeChoice<AlsaNor.Core.Hr.DisciplineLevel>> DisciplineLevels { get; } =
        CodeChoice.From<AlsaNor.Core.Hr.DisciplineLevel>(
            [
                AlsaNor.Core.Hr.DisciplineLevel.Grace,
                AlsaNor.Core.Hr.DisciplineLevel.Warning,
                AlsaNor.Core.Hr.DisciplineLevel.Penalty,
            ],
            AlsaNor.Core.Hr.DisciplineLadder.LabelAr);

    /// <summary>
    /// Defaults to the enum's zero value until the user picks one of the three DisciplineLevels;
    /// RecordDisciplineAsync reads a penalty amount only when this is Penalty.
    /// </summary>
    [ObservableProperty] private AlsaNor.Core.Hr.DisciplineLevel _selectedDisciplineLevel;

    /// <summary>
    /// RecordDisciplineAsync rejects an empty or whitespace-only reason and clears this after a
    /// successful record.
    /// </summary>
    [ObservableProperty] private string _disciplineReasonAr = string.Empty;

    /// <summary>مبلغ العقوبة — فارغ في الدرجات غير العقابية.</summary>
    [ObservableProperty] private string _penaltyText = string.Empty;

    /// <summary>قراءة بلا قرار: الدرجة التالية المقترحة وفق السجل.</summary>
    [ObservableProperty] private string _nextRungAr = string.Empty;

    /// <summary>مبلغ السلفة — نص حرّ يُقرأ بـMoneyEntry.</summary>
    [ObservableProperty] private string _advanceAmountText = string.Empty;

    /// <summary>
    /// Passed to GrantAdvanceAsync as typed, possibly empty; only the amount is validated.
    /// </summary>
    [ObservableProperty] private string _advanceNoteAr = string.Empty;

    /// <summary>رصيد سلف الموظف الجاري.</summary>
    [ObservableProperty] private string _advanceBalanceAr = string.Empty;

    /// <summary>
    /// خصم يدوي إضافي على الكشف — فارغ = لا خصم.
    /// </summary>
    [ObservableProperty] private string _manualDeductionText = string.Empty;

    /// <summary>
    /// سبب الخصم اليدوي — لا يُقبل فارغًا.
    /// </summary>
    [ObservableProperty] private string _manualDeductionReasonAr = string.Empty;

    /// <summary>
    /// Trimmed and required by TryReadShiftFields; shared by the create and edit commands.
    /// </summary>
    [ObservableProperty] private string _shiftNameAr = string.Empty;

    /// <summary>بداية الدوام المقرَّر بصيغة <c>HH:mm</c>.</summary>
    [ObservableProperty] private string _shiftStartText = string.Empty;

    /// <summary>السماح بالدقائق، بين الصفر والأربع ساعات.</summary>
    [ObservableProperty] private string _shiftGraceText = string.Empty;

    /// <summary>نهاية الدوام المقرَّر — فارغة إن لم تكن محدّدة.</summary>
    [ObservableProperty] private string _shiftEndText = string.Empty;

    /// <summary>
    /// All four dependencies are required; WageTypes is filled once here and never rebuilt, so the
    /// wage-type choices stay fixed for the life of the view model.
    /// </summary>
    public StaffViewModel(
        IStaffGateway gateway,
        PosSession session,
        IReceiptPrinter printer,
        ILogger<StaffViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(printer);
        ArgumentNullException.ThrowIfNull(logger);

        _gateway = gateway;
        _session = session;
        _printer = printer;
        _logger = logger;

        // One choice per code in StaffWageTypes.All, in that order.
        foreach (var code in StaffWageTypes.All)
            WageTypes.Add(new WageTypeChoice(code));
    }

    /// <summary>
    /// يُضيف شِفتًا من حقول الإضافة.
    /// </summary>
    [RelayCommand]
    public async Task CreateShiftAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        StatusMessageAr = string.Empty;

        // Creating a shift needs an actor id; with no signed-in user the command stops before
        // reading any field.
        if (CurrentUserId() is not { } by)
        {
            ErrorMessageAr = "لا يوجد مستخدم مسجَّل الدخول.";
            return;
        }

        // Validation is all-or-nothing: any bad field gives the single combined rule text
        // ShiftRuleAr instead of a per-field message.
        if (!TryReadShiftFields(out var createdName, out var startMinuteOfDay,
                out var graceMinutes, out var endMinuteOfDay))
        {
            // الحقول تبقى كما كتبها صاحب المحل، فيصحّحها لا يعيد كتابتها.
            ErrorMessageAr = ShiftRuleAr;
            return;
        }

        try
        {
            // ConfigureAwait(true) here and throughout keeps continuations on the captured UI
            // context, so the observable collections and properties are updated on the thread that
            // owns them.
            await _gateway.CreateShiftAsync(
                    createdName, startMinuteOfDay, graceMinutes, endMinuteOfDay, by, cancellationToken)
                .ConfigureAwait(true);
            // Fields are emptied only after the gateway accepts the shift; on failure they keep
            // the typed values.
            ClearShiftFields();
            StatusMessageAr = $"أُضيف الشِّفت «{createdName}».";
            // Reloads employees and shifts so the new shift appears in Shifts; the employee
            // selection is kept by id inside LoadAsync.
            await LoadAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than shown as an error; the same pattern is repeated
            // in every command below.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "A work shift could not be created");
            // Any other gateway failure shows one message that suggests a duplicate name; the real
            // exception goes only to the log.
            ErrorMessageAr = "تعذّرت الإضافة. قد يكون الاسم مستعملًا أصلًا.";
        }
    }

    /// <summary>
    /// يُعدِّل الشِّفت المختار من حقول الإضافة ذاتها.
    /// </summary>
    [RelayCommand]
    public async Task EditShiftAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        StatusMessageAr = string.Empty;

        // Editing uses the selected shift's Id but takes every value from the create fields, so
        // the user retypes or keeps what those fields hold.
        if (SelectedShift is not { } current)
        {
            ErrorMessageAr = "اختر شِفتًا أوّلًا.";
            return;
        }

        if (CurrentUserId() is not { } by)
        {
            ErrorMessageAr = "لا يوجد مستخدم مسجَّل الدخول.";
            return;
        }

        if (!TryReadShiftFields(out var editedName, out var startMinuteOfDay,
                out var graceMinutes, out var endMinuteOfDay))
        {
            ErrorMessageAr = ShiftRuleAr;
            return;
        }

        try
        {
            // A false return means no shift with that Id was updated; that case shows its own
            // message and skips clearing and reloading.
            if (!await _gateway.UpdateShiftAsync(current.Id, editedName, startMinuteOfDay,
                    graceMinutes, endMinuteOfDay, by, cancellationToken).ConfigureAwait(true))
            {
                ErrorMessageAr = "لم يعد هذا الشِّفت موجودًا.";
                return;
            }

            ClearShiftFields();
            StatusMessageAr = $"عُدّل الشِّفت «{editedName}».";
            await LoadAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Work shift {ShiftId} could not be edited", current.Id);
            ErrorMessageAr = "تعذّر التعديل. قد يكون الاسم مستعملًا أصلًا.";
        }
    }

    /// <summary>
    /// يقرأ حقول الشِّفت: الاسم والبداية مفروضان، والسماح والنهاية اختياريّان —
    /// السماح الفارغ صفر، والنهاية الفارغة غير محدّدة.
    /// </summary>
    private bool TryReadShiftFields(
        out string nameAr, out int startMinuteOfDay, out int graceMinutes,
        out int? endMinuteOfDay)
    {
        // Out values are set to neutral defaults first, so every early false return leaves them
        // defined; callers ignore them when false is returned.
        nameAr = ShiftNameAr.Trim();
        startMinuteOfDay = 0;
        graceMinutes = 0;
        endMinuteOfDay = null;

        // Start must match HH:mm exactly under the invariant culture: "08:30" parses, while "8:30"
        // or "08:30:00" fails.
        if (nameAr.Length == 0 ||
            !TimeOnly.TryParseExact(ShiftStartText.Trim(), "HH:mm",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None,
                out var start))
        {
            return false;
        }

        // Empty grace means zero. NumberStyles.None rejects signs, spaces and separators, so "-5"
        // or "1,5" fail; the result must lie in 0..240 minutes.
        var graceText = ShiftGraceText.Trim();
        if (graceText.Length == 0)
            graceMinutes = 0;
        else if (!int.TryParse(graceText, System.Globalization.NumberStyles.None,
                     System.Globalization.CultureInfo.InvariantCulture, out graceMinutes) ||
                 graceMinutes is < 0 or > 240)
        {
            return false;
        }

        // An empty end leaves endMinuteOfDay null, which the gateway receives as an unspecified
        // end time.
        var endText = ShiftEndText.Trim();
        if (endText.Length > 0)
        {
            if (!TimeOnly.TryParseExact(endText, "HH:mm",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None,
                    out var end))
            {
                return false;
            }

            // Minutes since midnight: "17:00" gives 17*60+0 = 1020.
            var endMinute = end.Hour * 60 + end.Minute;
            // Only an end equal to the start is rejected. An end earlier than the start is
            // accepted, so start "22:00" (1320) with end "06:00" (360) passes.
            if (endMinute == start.Hour * 60 + start.Minute)
                return false;

            endMinuteOfDay = endMinute;
        }

        // Computed last, after every check has passed; "08:30" yields 510.
        startMinuteOfDay = start.Hour * 60 + start.Minute;
        return true;
    }

    /// <summary>
    /// يُفرِغ حقول الشِّفت بعد إضافةٍ أو تعديلٍ ناجحَين.
    /// </summary>
    private void ClearShiftFields()
    {
        // Setting through the generated properties raises change notifications, so the bound text
        // boxes empty too.
        ShiftNameAr = string.Empty;
        ShiftStartText = string.Empty;
        ShiftGraceText = string.Empty;
        ShiftEndText = string.Empty;
    }

    /// <summary>قاعدة حقول الشِّفت كما تُقال لصاحب المحل.</summary>
    public const string ShiftRuleAr = "اكتب اسم الشِّفت، وبدايته بصيغة ٠٨:٠٠، والسماح "
                                      + "دقائقَ من ٠ إلى ٢٤٠. النهاية بالصيغة نفسها، أو اتركها فارغة إن لم تكن محدّدة.";
    /// <summary>تنبيه كشف الحضور: وقت البصمة من ساعة الجهاز.</summary>
    public const string SheetClockCaveatAr =
        "الوقت من ساعة الجهاز لحظةَ التسجيل، ولا تحمل البصمة تاريخ عملٍ محفوظًا — فبصمةٌ سُجِّلت والساعة مضبوطة خطأً تقع في الشهر الذي قالته الساعة.";

    /// <summary>نصّا زرّ تعطيل هوية الحضور وإعادتها.</summary>
    public const string RetireLabelAr = "عطّل هوية الحضور";
    /// <summary>
    /// The toggle button shows RetireLabelAr while the linked identity is active and this label
    /// while it is inactive; RefreshKioskLinkStatus chooses between them.
    /// </summary>
    public const string RestoreLabelAr = "أعد هوية الحضور";

    /// <summary>ما يُقال حين لا هوية حضور مرتبطة بالموظف المختار.</summary>
    public const string NoKioskIdentityAr =
        "لا توجد هوية جهاز حضور لهذا الموظف، فلا بصمات باسمه. أنشئ هوية من «ملف الموظف».";

    /// <summary>
    /// Instance wrapper so the view can bind to the constant caveat text.
    /// </summary>
    public string ClockCaveatAr => SheetClockCaveatAr;

    /// <summary>
    /// يقرأ أجهزة هوية الحضور المرتبطة بالموظف المختار، بما فيها الملغاة — إلغاء ليس حذفًا،
    /// فالمالك يريد أن يرى أن جهازًا رُدَّ فعلًا.
    /// </summary>
    [RelayCommand]
    public async Task LoadDevicesAsync(CancellationToken cancellationToken = default)
    {
        // The list and its status are wiped before any check, so a failed or refused load never
        // leaves another employee's devices visible.
        ErrorMessageAr = string.Empty;
        EnrolledDevices.Clear();
        DevicesStatusAr = string.Empty;

        if (SelectedEmployee is not { } employee)
        {
            ErrorMessageAr = "اختر موظفًا أوّلًا.";
            return;
        }

        // The identity is found in the in-memory KioskIdentities list by HrEmployeeId, so the
        // result reflects the last identity refresh rather than a fresh read.
        if (KioskIdentities.FirstOrDefault(row =>
                row.Identity.HrEmployeeId == employee.Id) is not { } identity)
        {
            // No linked identity is reported through DevicesStatusAr, not as an error.
            DevicesStatusAr = NoKioskIdentityAr;
            return;
        }

        try
        {
            // Rows come back including revoked devices; they are added in the order the gateway
            // returns them.
            foreach (var device in await _gateway.ListDevicesAsync(identity.Id, cancellationToken)
                         .ConfigureAwait(true))
            {
                EnrolledDevices.Add(new EnrolledDeviceRow(device));
            }

            DevicesStatusAr = string.Empty;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // On failure the list stays empty because it was cleared at the start.
            _logger.LogError(ex, "The devices for kiosk identity {KioskId} could not be read", identity.Id);
            ErrorMessageAr = "تعذّرت قراءة الأجهزة المسجّلة.";
        }
    }

    /// <summary>يُلغي الجهاز المختار — لا يحذفه.</summary>
    [RelayCommand]
    public async Task RevokeDeviceAsync(CancellationToken cancellationToken = default)
    {
        // StatusMessageAr is not blanked here, so the message set after revoking survives the
        // reload that follows.
        ErrorMessageAr = string.Empty;

        if (SelectedDevice is not { } device)
        {
            ErrorMessageAr = "اختر جهازًا من القائمة أوّلًا.";
            return;
        }

        try
        {
            // False means the device was already revoked; that is shown as a status, not an error.
            var revoked = await _gateway.RevokeDeviceAsync(device.Id, cancellationToken)
                .ConfigureAwait(true);
            StatusMessageAr = revoked
                ? $"أُلغي جهاز «{device.LabelAr}». لن يعود يسجّل حضورًا."
                : "هذا الجهاز مُلغى أصلًا.";
            // The reload runs LoadDevicesAsync, which leaves StatusMessageAr alone but rebuilds
            // EnrolledDevices, so the revoked state becomes visible in the list.
            await LoadDevicesAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Device {DeviceId} could not be revoked", device.Id);
            ErrorMessageAr = "تعذّر إلغاء الجهاز.";
        }
    }

    /// <summary>
    /// يبدّل وضع هوية الحضور المرتبطة بالموظف المختار: تشغيل أو إيقاف.
    /// الإيقاف لا الحذف — سجلّ الهوية يبقى محفوظًا.
    /// </summary>
    [RelayCommand]
    public async Task ToggleKioskIdentityAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;

        if (SelectedEmployee is not { } employee)
        {
            ErrorMessageAr = "اختر موظفًا أوّلًا.";
            return;
        }

        var bound = KioskIdentities.FirstOrDefault(row =>
            row.Identity.HrEmployeeId == employee.Id);
        if (bound is null)
        {
            ErrorMessageAr = NoKioskIdentityAr;
            return;
        }

        // The requested state is the opposite of the identity's state as last read into memory.
        var turningOn = !bound.Identity.IsActive;
        try
        {
            // The gateway reports whether the state actually changed; an already-matching state
            // yields false.
            var changed = await _gateway.SetKioskIdentityActiveAsync(bound.Id, turningOn, cancellationToken)
                .ConfigureAwait(true);
            // إن لم يتغيّر شيء قيل ذلك، لا رسالة نجاح.
            StatusMessageAr = changed
                ? turningOn
                    ? $"أُعيدت هوية «{bound.Identity.FullName}» إلى الخدمة."
                    : $"عُطّلت هوية «{bound.Identity.FullName}». لن يُقبَل رقمُها على جهاز الحضور، وسجلّها محفوظ."
                : turningOn
                    ? "هذه الهوية فعّالة أصلًا."
                    : "هذه الهوية مُعطّلة أصلًا.";
            // Rereading the identities also reruns RefreshKioskLinkStatus, which updates the link
            // text and flips the toggle button's label.
            await RefreshKioskIdentitiesAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Kiosk identity {KioskId} could not be toggled", bound.Id);
            ErrorMessageAr = "تعذّر تغيير حالة الهوية.";
        }
    }

    /// <summary>
    /// كشف حضور الموظف لشهرٍ: بصمات الجهاز كلّها، دخولها وخروجها.
    /// </summary>
    [RelayCommand]
    public async Task LoadAttendanceSheetAsync(CancellationToken cancellationToken = default)
    {
        // Sheet, summary and coverage are blanked first, so a failure or early return never shows
        // another month's or employee's punches.
        ErrorMessageAr = string.Empty;
        AttendanceSheet.Clear();
        SheetSummaryAr = string.Empty;
        SheetCoverageAr = string.Empty;

        if (SelectedEmployee is not { } employee)
        {
            ErrorMessageAr = "اختر موظفًا أوّلًا.";
            return;
        }

        if (KioskIdentities.FirstOrDefault(row =>
                row.Identity.HrEmployeeId == employee.Id) is not { } identity)
        {
            SheetCoverageAr = NoKioskIdentityAr;
            return;
        }

        try
        {
            // A stored year or month of zero is sent as null; the gateway then chooses the month,
            // and its Year and Month are taken as the month shown.
            var sheet = await _gateway.ReadAttendanceSheetAsync(
                    identity.Id, _sheetYear == 0 ? null : _sheetYear, _sheetMonth == 0 ? null : _sheetMonth,
                    cancellationToken)
                .ConfigureAwait(true);
            // The returned month is kept so the previous and next commands can step from it.
            _sheetYear = sheet.Year;
            _sheetMonth = sheet.Month;
            // Only the first successful read sets the ceiling; nothing in this class resets it, so
            // later reads never move it.
            if (_sheetCeilingYear == 0)
            {
                _sheetCeilingYear = sheet.Year;
                _sheetCeilingMonth = sheet.Month;
            }

            SheetMonthAr = StaffArabic.Month(sheet.Year, sheet.Month);
            // Rows are built from every punch, both in and out; only the summary below filters to
            // arrivals.
            foreach (var punch in sheet.Punches)
                AttendanceSheet.Add(new AttendanceSheetRow(punch));
            DescribeSheet(sheet.Punches);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "The attendance sheet for {EmployeeId} could not be read", employee.Id);
            ErrorMessageAr = "تعذّرت قراءة كشف الحضور.";
        }
    }

    /// <summary>الشهر السابق في الكشف.</summary>
    [RelayCommand]
    public Task SheetPreviousMonthAsync(CancellationToken cancellationToken = default)
    {
        // Before any sheet has been read there is no month to step from, so this just performs the
        // first load.
        if (_sheetYear == 0)
            return LoadAttendanceSheetAsync(cancellationToken);

        // Year rollover: from month 1 of year Y the sheet moves to month 12 of year Y−1; any other
        // month simply decrements.
        if (_sheetMonth == 1)
        {
            _sheetYear--;
            _sheetMonth = 12;
        }
        else
        {
            _sheetMonth--;
        }

        return LoadAttendanceSheetAsync(cancellationToken);
    }

    /// <summary>الشهر التالي في الكشف — لا يتعدّى أوّل شهرٍ قُرئ، وهو الشهر الحالي.</summary>
    [RelayCommand]
    public Task SheetNextMonthAsync(CancellationToken cancellationToken = default)
    {
        // As with the previous command, the first press with no month loaded performs the initial
        // read.
        if (_sheetYear == 0)
            return LoadAttendanceSheetAsync(cancellationToken);

        // Stops at the ceiling: with the ceiling at month 6 of year Y, showing month 6 of Y
        // refuses, while month 5 of Y moves to 6.
        if (_sheetYear > _sheetCeilingYear ||
            (_sheetYear == _sheetCeilingYear && _sheetMonth >= _sheetCeilingMonth))
        {
            ErrorMessageAr = "لا شهر بعد الشهر الحالي.";
            return Task.CompletedTask;
        }

        // Month 12 of year Y rolls to month 1 of Y+1; this can only happen below the ceiling
        // check.
        if (_sheetMonth == 12)
        {
            _sheetYear++;
            _sheetMonth = 1;
        }
        else
        {
            _sheetMonth++;
        }

        return LoadAttendanceSheetAsync(cancellationToken);
    }

    /// <summary>
    /// Builds the summary and coverage lines from one month's punches; only the In-direction
    /// punches are counted.
    /// </summary>
    private void DescribeSheet(IReadOnlyList<AttendancePunch> punches)
    {
        // الخلاصة من بصمات الدخول وحدها.
        var arrivals = punches.Where(p => p.Direction == AlsaNor.Attendance.CheckIn.AttendanceDirection.In).ToList();
        // Attendance days count distinct local dates, so two arrivals on the same date count as
        // one day.
        var days = arrivals.Select(p => p.LocalTime.Date).Distinct().Count();
        // Late count and late minutes use only arrivals whose punctuality is present and marked
        // Late; unscored arrivals add nothing to either figure.
        var late = arrivals.Count(p => p.Punctuality is { Punctuality: AttendancePunctuality.Late });
        var minutesLate = arrivals.Where(p => p.Punctuality is { Punctuality: AttendancePunctuality.Late })
            .Sum(p => p.Punctuality!.Value.MinutesLate);
        // Arrivals with no punctuality value had no rota to be measured against and are reported
        // separately. For example, three arrivals on two dates, one late by 12 minutes and one
        // unscored, give days 2, late 1, minutes 12, and "1 of 3" unscored.
        var unscored = arrivals.Count(p => p.Punctuality is null);
        // Invariant culture keeps the counts as plain Western digits whatever the current culture
        // is.
        SheetSummaryAr = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"أيام الحضور: {days} · وصولات متأخّرة: {late} · مجموع التأخير: {minutesLate} دقيقة");
        // Three cases: no arrivals at all, every arrival scored, or a count of unscored arrivals
        // out of the total.
        SheetCoverageAr = arrivals.Count == 0
            ? "لا وصولات مسجَّلة في هذا الشهر."
            : unscored == 0
                ? "كلُّ الوصولات مقيسةٌ بدوامٍ مسجَّل."
                : string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"{unscored} من {arrivals.Count} وصولًا بلا دوامٍ مسجَّل — لم تُقَس، ولا تدخل في الأرقام أعلاه.");
    }

    /// <summary>
    /// Reads the employees and shifts, rebuilds both lists, restores the selection, and then
    /// refreshes kiosk identities.
    /// </summary>
    [RelayCommand]
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        IsBusy = true;
        ErrorMessageAr = string.Empty;

        try
        {
            // Both lists are read before either collection is cleared, so a failed read leaves the
            // previous lists on screen.
            var files = await _gateway.ListEmployeesAsync(cancellationToken).ConfigureAwait(true);
            var shifts = await _gateway.ListShiftsAsync(cancellationToken).ConfigureAwait(true);

            // الاختيار يُحفظ بالمعرِّف لا بالاسم: قد يتشابه اسما موظفَين.
            var keep = SelectedEmployee?.Id;
            // The selection is captured by Id before clearing, because the rows are rebuilt as new
            // StaffRow objects.
            Employees.Clear();
            foreach (var file in files)
                Employees.Add(new StaffRow(file));

            Shifts.Clear();
            foreach (var shift in shifts)
                Shifts.Add(shift);

            // Falls back to the first employee when the previous one is gone, and to null when the
            // list is empty, which clears the per-employee panels.
            SelectedEmployee = Employees.FirstOrDefault(row => row.Id == keep)
                               ?? Employees.FirstOrDefault();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The staff list could not be read");
            ErrorMessageAr = "تعذّرت قراءة قائمة الموظفين.";
        }
        finally
        {
            IsBusy = false;
        }

        // Runs after the selection has been set, even if the reads failed. The identity rows take
        // their employee names from Employees, and this rerun updates the link status that the
        // selection change computed from the old identity list.
        await RefreshKioskIdentitiesAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// يقرأ هويات الحضور كلها، مرتبطةً بموظفٍ أو لا.
    /// </summary>
    private async Task RefreshKioskIdentitiesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Every identity is read, linked or not, so unlinked identities can be chosen for
            // linking.
            var identities = await _gateway.ListKioskIdentitiesAsync(cancellationToken).ConfigureAwait(true);
            // Selection is kept by Id across the rebuild; if that identity is gone,
            // SelectedKioskIdentity becomes null.
            var keep = SelectedKioskIdentity?.Id;
            KioskIdentities.Clear();
            foreach (var identity in identities)
            {
                // The display name is looked up in Employees, so an identity whose employee is
                // missing from that list, or that has no employee, gets an empty name.
                var employee = identity.HrEmployeeId is { } hrId
                    ? Employees.FirstOrDefault(row => row.Id == hrId)
                    : null;
                KioskIdentities.Add(new KioskIdentityRow(identity, employee?.NameAr ?? string.Empty));
            }

            SelectedKioskIdentity = KioskIdentities.FirstOrDefault(row => row.Id == keep);
            // Recomputes the link text and toggle label from the fresh list for the currently
            // selected employee.
            RefreshKioskLinkStatus();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The kiosk identities could not be read");
            KioskLinkStatusAr = "تعذّرت قراءة هويات جهاز الحضور.";
        }
    }

    /// <summary>يقرأ خانة الحالة للموظف المختار، ويعيد تسمية الزر تبعاً للحالة الفعلية.</summary>
    private void RefreshKioskLinkStatus()
    {
        // With no employee, the link text and the sheet are cleared; the toggle label is left as
        // it was.
        if (SelectedEmployee is not { } employee)
        {
            KioskLinkStatusAr = string.Empty;
            AttendanceSheet.Clear();
            SheetSummaryAr = string.Empty;
            SheetCoverageAr = string.Empty;
            return;
        }

        // No identity bound to this employee: the text explains that punches are recorded without
        // punctuality, and the button returns to the retire label.
        if (KioskIdentities.FirstOrDefault(row => row.Identity.HrEmployeeId == employee.Id) is not { } bound)
        {
            KioskLinkStatusAr = "لا هوية على جهاز الحضور مرتبطة بهذا الموظف — كل بصمة له تُسجَّل بلا انضباط (لا يُعرف دوامه المقرَّر). اربطها من الأسفل.";
            KioskToggleLabelAr = RetireLabelAr;
            return;
        }

        // For an inactive identity the text notes that a registered phone keeps working until it
        // is revoked from the device list.
        KioskLinkStatusAr = bound.Identity.IsActive
            ? $"مرتبط بهوية جهاز الحضور: {bound.Identity.FullName}."
            : $"هوية جهاز الحضور «{bound.Identity.FullName}» مُعطّلة: رقمُها لا يُقبَل، وسجلّها محفوظ. وإن كان لها هاتفٌ مسجّل فهو يعمل حتّى يُلغى من قائمة الأجهزة أدناه.";
        KioskToggleLabelAr = bound.Identity.IsActive ? RetireLabelAr : RestoreLabelAr;
    }

    /// <summary>
    /// Reads the rota, discipline history and advance balance for one employee and shows them only
    /// if that employee is still selected. It takes no cancellation token.
    /// </summary>
    private async Task RefreshEmployeeAsync(Guid employeeId)
    {
        try
        {
            // The three reads run one after another; an exception in any of them skips all display
            // updates.
            var rota = await _gateway.ReadRotaAsync(employeeId).ConfigureAwait(true);
            var discipline = await _gateway.ReadDisciplineAsync(employeeId).ConfigureAwait(true);
            // The balance comes back in milli units and is formatted as whole dinars below.
            var advanceMilli = await _gateway.ReadAdvanceBalanceAsync(employeeId).ConfigureAwait(true);

            // إن بُدِّل الموظف أثناء القراءة فلا تُعرض بيانات السابق.
            if (SelectedEmployee?.Id != employeeId)
                return;

            // Always seven rows, Sunday first, because DayOfWeek runs from 0 (Sunday) to 6
            // (Saturday); rota.For supplies each day's assignment.
            Rota.Clear();
            for (var i = 0; i < 7; i++)
            {
                var day = (DayOfWeek)i;
                Rota.Add(new RotaDayRow(day, rota.For(day)));
            }

            Discipline.Clear();
            foreach (var record in discipline)
                Discipline.Add(new DisciplineRow(record));
            // The suggested next rung is derived from the levels already on record; it is shown
            // only and is not enforced here.
            NextRungAr = $"الدرجة التالية المقترحة: "
                         + $"{AlsaNor.Core.Hr.DisciplineLadder.LabelAr(
                             AlsaNor.Core.Hr.DisciplineLadder.Suggest(discipline.Select(r => r.Level)))}";

            AdvanceBalanceAr = $"{Printing.Receipts.MoneyText.FormatWholeDinars(Core.Money.FromMilli(advanceMilli))} د.ع";
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The file for employee {EmployeeId} could not be read", employeeId);
            ErrorMessageAr = "تعذّرت قراءة ملف الموظف.";
        }
    }

    /// <summary>
    /// Generated-property hook that runs whenever SelectedEmployee changes, including the change to
    /// null.
    /// </summary>
    partial void OnSelectedEmployeeChanged(StaffRow? value)
    {
        // The issued payslip belongs to the previous employee, so its id, lines and texts are
        // dropped before anything else.
        _issuedPayslipId = null;
        PayslipLines.Clear();
        PayslipEquationAr = string.Empty;
        PayslipStatusAr = string.Empty;
        // The CanPrintPayslip binding and the print command's CanExecute are refreshed, so the
        // print button is disabled until a new payslip is issued.
        OnPropertyChanged(nameof(CanPrintPayslip));
        PrintPayslipCommand.NotifyCanExecuteChanged();

        // A null selection clears every per-employee field and panel and starts no reads.
        if (value is null)
        {
            Rota.Clear();
            Discipline.Clear();
            JobTitle = string.Empty;
            DepartmentAr = string.Empty;
            BaseWageText = string.Empty;
            AdvanceBalanceAr = string.Empty;
            PinStatusAr = string.Empty;
            NextRungAr = string.Empty;
            KioskLinkStatusAr = string.Empty;
            EnrolledDevices.Clear();
            SelectedDevice = null;
            DevicesStatusAr = string.Empty;
            return;
        }

        // حال الربط أوّلًا، من القائمة المقروءة في الذاكرة لا من القاعدة.
        RefreshKioskLinkStatus();
        // The sheet and device list are not loaded here; they stay empty until their own load
        // commands run.
        AttendanceSheet.Clear();
        SheetSummaryAr = string.Empty;
        SheetCoverageAr = string.Empty;
        EnrolledDevices.Clear();
        SelectedDevice = null;
        DevicesStatusAr = string.Empty;

        // The file fields are filled synchronously from the row already in memory, without a
        // gateway call.
        var file = value.File;
        JobTitle = file.JobTitle;
        DepartmentAr = file.DepartmentAr;
        // Base wage is held as milli units and shown as a whole-dinar string, which
        // SaveEmploymentAsync parses back with MoneyEntry.
        BaseWageText = Printing.Receipts.MoneyText.FormatWholeDinars(Core.Money.FromMilli(file.BaseWageMilli));
        // Exact ordinal code match; an unknown code leaves no wage type selected.
        SelectedWageType = WageTypes.FirstOrDefault(choice =>
            string.Equals(choice.Code, file.WageType, StringComparison.Ordinal));

        // The PIN itself is never loaded; only this pointer to the settings screen is shown.
        PinStatusAr = "الرمز السري يُدار من «الإعدادات ← تغيير الرمز السري».";

        // Not awaited, because a property hook cannot await; RefreshEmployeeAsync catches its own
        // failures and discards the results if the selection has moved on.
        _ = RefreshEmployeeAsync(value.Id);
    }

    [RelayCommand]
    public async Task SaveEmploymentAsync(CancellationToken cancellationToken = default)
    {
        // Without a selected employee or a signed-in user, the command returns silently with no
        // message.
        if (SelectedEmployee is not { } employee || CurrentUserId() is not { } by)
            return;

        // The wage text must parse as whole dinars into milli units; a failure stops the save
        // before the wage type is checked.
        if (!AlsaNor.Core.MoneyEntry.TryParseWholeDinars(BaseWageText, out var baseWageMilli))
        {
            ErrorMessageAr = "الأجر الأساسي غير مقروء. اكتب المبلغ بالدينار.";
            return;
        }

        // نوع الأجر من قائمة لا من نصٍّ حرّ.
        if (SelectedWageType is not { } wageType)
        {
            ErrorMessageAr = "اختر نوع الأجر.";
            return;
        }

        ErrorMessageAr = string.Empty;

        try
        {
            // JobTitle and DepartmentAr are sent exactly as typed, without trimming or validation.
            await _gateway.SetEmploymentAsync(
                    employee.Id, JobTitle, DepartmentAr, baseWageMilli, wageType.Code, by, cancellationToken)
                .ConfigureAwait(true);
            StatusMessageAr = "حُفظ ملف الموظف.";
            // The reload rebuilds the employee rows, so the saved values come back from the
            // gateway rather than from the text fields.
            await LoadAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (UnknownEmployeeException)
        {
            // Caught before the general handler, so a missing employee gets its own message and is
            // not logged.
            ErrorMessageAr = "هذا الموظف غير موجود.";
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "The employment of {EmployeeId} could not be saved", employee.Id);
            ErrorMessageAr = "تعذّر حفظ ملف الموظف.";
        }
    }

    [RelayCommand]
    public async Task AssignShiftAsync(CancellationToken cancellationToken = default)
    {
        // Every prerequisite is checked together, and a missing one ends the command silently
        // without a message.
        if (SelectedEmployee is not { } employee || SelectedRotaDay is not { } day
            || SelectedShift is not { } shift || CurrentUserId() is not { } by)
        {
            return;
        }

        ErrorMessageAr = string.Empty;

        try
        {
            // The weekday comes from the selected rota row, so one assignment covers that weekday
            // in every week.
            await _gateway.AssignShiftAsync(employee.Id, day.Weekday, shift.Id, by, cancellationToken)
                .ConfigureAwait(true);
            StatusMessageAr = $"أُسند شِفت {StaffArabic.Weekday(day.Weekday)}.";
            // Only the per-employee data is reread; the employee and shift lists stay as they are.
            await RefreshEmployeeAsync(employee.Id).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "The shift could not be assigned to {EmployeeId}", employee.Id);
            ErrorMessageAr = "تعذّر إسناد الشِفت.";
        }
    }

    [RelayCommand]
    public async Task ClearRotaDayAsync(CancellationToken cancellationToken = default)
    {
        // Clearing needs no shift; the chosen weekday becomes a rest day.
        if (SelectedEmployee is not { } employee || SelectedRotaDay is not { } day
            || CurrentUserId() is not { } by)
        {
            return;
        }

        ErrorMessageAr = string.Empty;

        try
        {
            await _gateway.ClearRotaDayAsync(employee.Id, day.Weekday, by, cancellationToken)
                .ConfigureAwait(true);
            StatusMessageAr = $"{StaffArabic.Weekday(day.Weekday)} صار يوم راحة.";
            // Rereads the rota so the cleared day shows as empty.
            await RefreshEmployeeAsync(employee.Id).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "The rota day could not be cleared for {EmployeeId}", employee.Id);
            ErrorMessageAr = "تعذّر تفريغ يوم الشِفت.";
        }
    }

    /// <summary>يربط هوية جهاز الحضور المختارة بالموظف المختار.</summary>
    [RelayCommand]
    public async Task LinkKioskIdentityAsync(CancellationToken cancellationToken = default)
    {
        // Missing employee or identity returns silently; a missing user is the only case reported.
        if (SelectedEmployee is not { } employee || SelectedKioskIdentity is not { } identity)
            return;

        if (CurrentUserId() is not { } by)
        {
            ErrorMessageAr = "لا يوجد مستخدم مسجَّل الدخول.";
            return;
        }

        ErrorMessageAr = string.Empty;

        try
        {
            // Links the selected identity to the selected employee; per the error text below, the
            // gateway can refuse when the employee already has an identity.
            await _gateway.LinkKioskIdentityAsync(identity.Id, employee.Id, by, cancellationToken)
                .ConfigureAwait(true);
            StatusMessageAr = $"رُبطت هوية «{identity.Identity.FullName}» بـ{employee.NameAr}.";
            // Rereading identities updates both the identity names and the link status for the
            // selected employee.
            await RefreshKioskIdentitiesAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Kiosk identity {KioskId} could not be linked to {EmployeeId}",
                identity.Id, employee.Id);
            // Every failure other than cancellation gets this one message, which only suggests the
            // likely cause.
            ErrorMessageAr = "تعذّر الربط. قد تكون هوية أخرى مرتبطة بهذا الموظف أصلاً.";
        }
    }

    /// <summary>ينشئ هوية حضور للموظف المختار — يفشل إن كانت له هويةٌ أصلًا.</summary>
    [RelayCommand]
    public async Task CreateKioskIdentityAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        StatusMessageAr = string.Empty;

        if (SelectedEmployee is not { } employee)
        {
            ErrorMessageAr = "اختر موظفًا أوّلًا.";
            return;
        }

        // The PIN is validated by the shared rule before any gateway call; the typed value stays
        // in place on failure so it can be corrected.
        if (!IsUsablePin(KioskPin))
        {
            ErrorMessageAr = KioskPinRuleAr;
            return;
        }

        try
        {
            // The new identity takes the employee's display name and is linked to that employee as
            // it is created.
            await _gateway.CreateKioskIdentityAsync(
                    employee.NameAr, KioskPin.Trim(), employee.Id, cancellationToken)
                .ConfigureAwait(true);
            // The PIN is cleared only after success; on failure it stays in the box.
            KioskPin = string.Empty;
            StatusMessageAr = $"أُنشئت هوية كشك لـ{employee.NameAr}.";
            // The new identity appears in the list and the link status changes from not linked to
            // linked.
            await RefreshKioskIdentitiesAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "A kiosk identity could not be created for {EmployeeId}", employee.Id);
            // The message notes that an existing identity blocks creation even when it is
            // deactivated.
            ErrorMessageAr = "تعذّر الإنشاء. قد تكون لهذا الموظف هويةٌ أصلًا — حتّى لو كانت موقوفة.";
        }
    }

    /// <summary>
    /// يغيّر رمز هوية الحضور المختارة.
    /// </summary>
    [RelayCommand]
    public async Task SetKioskPinAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        StatusMessageAr = string.Empty;

        // Acts on the selected identity row, not on the selected employee.
        if (SelectedKioskIdentity is not { } identity)
        {
            ErrorMessageAr = "اختر هوية كشك أوّلًا.";
            return;
        }

        if (!IsUsablePin(KioskPin))
        {
            ErrorMessageAr = KioskPinRuleAr;
            return;
        }

        try
        {
            // The trimmed PIN is sent; false means no identity with that Id exists any more.
            var changed = await _gateway.SetKioskPinAsync(identity.Id, KioskPin.Trim(), cancellationToken)
                .ConfigureAwait(true);
            // The typed PIN is cleared on both outcomes once the gateway has answered.
            KioskPin = string.Empty;
            StatusMessageAr = changed ? $"غُيّر رمز «{identity.Identity.FullName}»." : string.Empty;
            // A false result turns into an error message rather than a success status.
            if (!changed)
                ErrorMessageAr = "لم تعد هذه الهوية موجودة.";
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "The kiosk PIN for {KioskId} could not be changed", identity.Id);
            ErrorMessageAr = "تعذّر تغيير الرمز.";
        }
    }

    private static bool IsUsablePin(string pin)
    {
        // Surrounding spaces are ignored: " 123456 " is accepted as "123456".
        var trimmed = pin.Trim();
        // Four to twelve characters, ASCII 0–9 only: "0123" passes, "12a4" and a thirteen-digit
        // string fail, and Arabic-Indic digits fail because char.IsAsciiDigit excludes them.
        return trimmed.Length is >= 4 and <= 12 && trimmed.All(char.IsAsciiDigit);
    }

    /// <summary>يفك ربط هوية الحضور المختارة — الفعل المقابل لـLinkKioskIdentityCommand.</summary>
    [RelayCommand]
    public async Task UnlinkKioskIdentityAsync(CancellationToken cancellationToken = default)
    {
        // Nothing is selected, so there is nothing to unlink, and the command returns silently.
        if (SelectedKioskIdentity is not { } identity)
            return;

        if (CurrentUserId() is not { } by)
        {
            ErrorMessageAr = "لا يوجد مستخدم مسجَّل الدخول.";
            return;
        }

        ErrorMessageAr = string.Empty;

        try
        {
            // Unlinking reuses the link call with a null employee id.
            await _gateway.LinkKioskIdentityAsync(identity.Id, null, by, cancellationToken)
                .ConfigureAwait(true);
            StatusMessageAr = $"فُكّ ارتباط هوية «{identity.Identity.FullName}».";
            await RefreshKioskIdentitiesAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Kiosk identity {KioskId} could not be unlinked", identity.Id);
            ErrorMessageAr = "تعذّر فكّ الارتباط.";
        }
    }

    /// <summary>
    /// يصدر الكشف ثم يقرأ الكشف المثبَّت نفسه لا نداء حسابٍ ثانٍ،
    /// فالمعادلة والبنود المعروضة هي المحاسَبة بعينها.
    /// </summary>
    [RelayCommand]
    public async Task IssuePayslipAsync(CancellationToken cancellationToken = default)
    {
        // Returns silently without an employee or user, like the other payroll commands.
        if (SelectedEmployee is not { } employee || CurrentUserId() is not { } by)
            return;

        // An empty advance field means no deduction (0); text that is present but unparseable
        // stops the command.
        var advanceMilli = 0L;
        if (AdvanceDeductionText.Trim().Length > 0)
        {
            if (!AlsaNor.Core.MoneyEntry.TryParseWholeDinars(AdvanceDeductionText, out var parsedAdvance))
            {
                ErrorMessageAr = "خصم السلفة غير مقروء.";
                return;
            }
            advanceMilli = parsedAdvance;
        }

        // The bonus becomes an addition only when it parses to a value above zero, so an entered
        // "0" adds nothing.
        var additions = new List<PayslipAddition>();
        if (BonusText.Trim().Length > 0)
        {
            if (!AlsaNor.Core.MoneyEntry.TryParseWholeDinars(BonusText, out var bonus))
            {
                ErrorMessageAr = "المكافأة غير مقروءة.";
                return;
            }
            if (bonus > 0)
                additions.Add(new PayslipAddition(bonus, "مكافأة", IsBonus: true));
        }

        // A manual deduction must parse, be above zero, and carry a non-empty reason; failing any
        // of these stops issuing.
        var manualDeductions = new List<PayslipDeduction>();
        if (ManualDeductionText.Trim().Length > 0)
        {
            if (!AlsaNor.Core.MoneyEntry.TryParseWholeDinars(ManualDeductionText, out var manualDeduction) ||
                manualDeduction <= 0)
            {
                ErrorMessageAr = "الخصم اليدوي غير مقروء.";
                return;
            }
            if (ManualDeductionReasonAr.Trim().Length == 0)
            {
                ErrorMessageAr = "اكتب سببَ الخصم — خصمٌ بلا سببٍ على كشفِ راتبٍ لا يُحاجَج فيه.";
                return;
            }
            // The stored reason is trimmed, so surrounding spaces are not written into the
            // payslip.
            manualDeductions.Add(new PayslipDeduction(manualDeduction, ManualDeductionReasonAr.Trim()));
        }
        // Reached only after all optional fields validate; period dates are passed as text and
        // left to the gateway to check.
        ErrorMessageAr = string.Empty;

        try
        {
            // PeriodStart and PeriodEnd are sent unparsed; the gateway returns the issued totals
            // and the new payslip id.
            var issued = await _gateway.IssuePayslipAsync(
                employee.Id, PeriodStart, PeriodEnd, advanceMilli,
                additions, manualDeductions, by, cancellationToken).ConfigureAwait(true);

            // Stored before anything else, so the payslip stays printable even if the follow-up
            // read below fails.
            _issuedPayslipId = issued.PayslipId;
            OnPropertyChanged(nameof(CanPrintPayslip));
            PrintPayslipCommand.NotifyCanExecuteChanged();

            // The equation is built from the issued totals, not from the values typed on this
            // screen.
            PayslipEquationAr = Equation(issued);
            PayslipStatusAr = "الكشف مُسجَّل. تسليم المبلغ يتم من «الخزينة» — الكشف لا يدفع.";

            // البنود من الكشف المثبَّت نفسه — لا إعادة حساب.
            var detail = await _gateway.ReadPayslipAsync(issued.PayslipId, cancellationToken)
                .ConfigureAwait(true);
            // Lines come from reading the stored payslip back; a null result leaves the list
            // empty.
            PayslipLines.Clear();
            foreach (var l in detail?.Lines ?? [])
                PayslipLines.Add(new PayslipLineRow(l));

            // Refreshes the advance balance, because an advance deduction may have reduced it.
            await RefreshEmployeeAsync(employee.Id).ConfigureAwait(true);
        }
        catch (ArgumentOutOfRangeException)
        {
            // Every ArgumentOutOfRangeException from the gateway is shown as an advance larger
            // than the current balance.
            ErrorMessageAr = "خصم السلفة أكبر من الرصيد الجاري.";
        }
        catch (UnknownEmployeeException)
        {
            ErrorMessageAr = "هذا الموظف غير موجود.";
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "The payslip for {EmployeeId} could not be issued", employee.Id);
            ErrorMessageAr = "تعذّر إصدار الكشف.";
        }
    }

    /// <summary>معادلة الكشف المُصدَر كما تُعرض: أساسي − خصومات + إضافات = الصافي.</summary>
    private static string Equation(IssuedPayslip issued) =>
        $"أساسي {Dinars(issued.BaseMinor)} − خصومات {Dinars(issued.DeductionsMinor)} + إضافات "
        + $"{Dinars(issued.AdditionsMinor)} = الصافي {Dinars(issued.NetMinor)} د.ع";

    /// <summary>مبلغ بالدينار، والسالب بإشارته.</summary>
    private static string Dinars(long milli) =>
        (milli < 0 ? "-" : string.Empty)
        + MoneyText.FormatWholeDinars(AlsaNor.Core.Money.FromMilli(Math.Abs(milli)));

    /// <summary>يطبع الكشف المُصدَر — فشل الطباعة لا يمسّ الكشف المسجَّل.</summary>
    [RelayCommand(CanExecute = nameof(CanPrintPayslip))]
    public async Task PrintPayslipAsync(CancellationToken cancellationToken = default)
    {
        // Nothing is printed until a payslip has been issued for the current selection; a change
        // of employee clears this id.
        if (_issuedPayslipId is not { } payslipId)
            return;

        try
        {
            // The gateway builds the printable document from the stored payslip; a null result is
            // reported and nothing is printed.
            var document = await _gateway.ComposePayslipAsync(payslipId, cancellationToken)
                .ConfigureAwait(true);
            if (document is null)
            {
                ErrorMessageAr = "تعذّر تكوين الكشف للطباعة. الكشف مُسجَّل — أعد المحاولة.";
                return;
            }

            // The printer call receives CancellationToken.None, so cancelling the command does not
            // cancel a print that has already started.
            await _printer.PrintAsync(document, CancellationToken.None).ConfigureAwait(true);
            StatusMessageAr = "طُبع الكشف.";
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "The payslip {PayslipId} was issued but could not be printed", payslipId);
            ErrorMessageAr = "تعذّرت طباعة الكشف. الكشف مُسجَّل — أعد المحاولة.";
        }
    }

    /// <summary>يسجّل درجة انضباط للموظف المختار؛ مبلغ العقوبة يُقرأ في درجة العقوبة وحدها.</summary>
    [RelayCommand]
    public async Task RecordDisciplineAsync(CancellationToken cancellationToken = default)
    {
        // Silent return without an employee or user.
        if (SelectedEmployee is not { } employee || CurrentUserId() is not { } by)
            return;

        // The penalty stays 0 for the non-penalty levels, and also for a penalty left blank.
        var penaltyMilli = 0L;
        if (SelectedDisciplineLevel == AlsaNor.Core.Hr.DisciplineLevel.Penalty && PenaltyText.Trim().Length > 0)
        {
            if (!AlsaNor.Core.MoneyEntry.TryParseWholeDinars(PenaltyText, out var parsedPenalty))
            {
                ErrorMessageAr = "مبلغ العقوبة غير مقروء.";
                return;
            }
            penaltyMilli = parsedPenalty;
        }

        // The reason is checked after the penalty amount, so a bad amount is reported first.
        if (DisciplineReasonAr.Trim().Length == 0)
        {
            ErrorMessageAr = "اكتب سبب الإجراء.";
            return;
        }

        ErrorMessageAr = string.Empty;

        try
        {
            // The reason is sent untrimmed; only the whitespace check above looks at its trimmed
            // form.
            await _gateway.RecordDisciplineAsync(
                    employee.Id, SelectedDisciplineLevel, penaltyMilli, DisciplineReasonAr, by, cancellationToken)
                .ConfigureAwait(true);
            DisciplineReasonAr = string.Empty;
            PenaltyText = string.Empty;
            // The status depends on the level still selected, which tells the user that a penalty
            // will be deducted on the next payslip.
            StatusMessageAr = SelectedDisciplineLevel == AlsaNor.Core.Hr.DisciplineLevel.Penalty
                ? "سُجّلت العقوبة، وتُخصم من الكشف القادم."
                : "سُجّلت الدرجة.";
            // Rereads discipline and advance data so the new record and the next suggested rung
            // appear.
            await RefreshEmployeeAsync(employee.Id).ConfigureAwait(true);
        }
        catch (DisciplineOutOfOrderException ex)
        {
            // An out-of-order level is shown with the Arabic reason the exception carries and is
            // not logged.
            ErrorMessageAr = ex.ReasonAr;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "The discipline event for {EmployeeId} could not be recorded", employee.Id);
            ErrorMessageAr = "تعذّر تسجيل الإجراء.";
        }
    }

    /// <summary>يمنح الموظف المختار سلفةً تخرج من درج الوردية المفتوحة.</summary>
    [RelayCommand]
    public async Task GrantAdvanceAsync(CancellationToken cancellationToken = default)
    {
        if (SelectedEmployee is not { } employee || CurrentUserId() is not { } by)
            return;

        // Advances need an open cash session on the POS session, since the money is recorded as
        // leaving that drawer.
        if (_session.CashSessionId is not { } cashSessionId)
        {
            ErrorMessageAr = "لا توجد وردية مفتوحة. السلفة تخرج من الدرج، فلا تُمنح بلا وردية.";
            return;
        }

        // The amount must parse as whole dinars and be above zero; blank, zero and negative
        // amounts are all refused.
        if (!AlsaNor.Core.MoneyEntry.TryParseWholeDinars(AdvanceAmountText, out var amountMilli) ||
            amountMilli <= 0)
        {
            ErrorMessageAr = "مبلغ السلفة غير مقروء.";
            return;
        }

        ErrorMessageAr = string.Empty;

        try
        {
            await _gateway.GrantAdvanceAsync(
                    employee.Id, cashSessionId, amountMilli, AdvanceNoteAr, by, cancellationToken)
                .ConfigureAwait(true);
            AdvanceAmountText = string.Empty;
            AdvanceNoteAr = string.Empty;
            StatusMessageAr = "مُنحت السلفة وخرجت من الدرج.";
            // Rereading the employee updates the advance balance shown.
            await RefreshEmployeeAsync(employee.Id).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "The advance for {EmployeeId} could not be granted", employee.Id);
            ErrorMessageAr = "تعذّر منح السلفة.";
        }
    }

    /// <summary>
    /// Null when no user is signed in; commands treat that as a reason to stop.
    /// </summary>
    private Guid? CurrentUserId() => _session.User?.AppUserId;
}
