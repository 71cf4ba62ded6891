/*
 * Records cash expenses, manual drawer movements, expense reversals and new expense categories
 * against the shift that PosSession reports as open, and shows that shift's cash book. Every write
 * command follows the same path: clear the messages, check for an open shift and valid input,
 * authorise, call the gateway, then rebuild CashBook. Authorisation stores the approving user in
 * _lastGrantApprover, and the gateway call that follows in the same command passes it on, so
 * authorisation must run right before each write. Gateway failures are logged and turned into
 * Arabic text in ErrorMessageAr. BuildExportSheet reads whatever rows CashBook currently holds.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Core;
using AlsaNor.Core.Export;
using AlsaNor.Core.Security;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Reports;
using AlsaNor.Data.Sales;
using AlsaNor.Desktop.Security;
using AlsaNor.Desktop.Services;
using AlsaNor.Desktop.Session;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// كاشبوكس المالك: تسجيل المصاريف على نقد الورديّة، حركات الدرج (إيداع/تسليم)، الدفتر، عكس مصروف بقيد عكسي.
/// لا نقد افتراضيّ للمتجر: كل حركة تكتب إلى الورديّة المفتوحة، والدفتر يُعرَض داخل الورديّة فقط.
/// </summary>
public sealed partial class CashboxViewModel : ObservableObject, IExportableGrid
{
    private readonly ICashboxGateway _gateway;
    /// <summary>
    /// Read afresh by every command for the open shift id and the signed-in user, so opening or
    /// closing a shift elsewhere is seen on the next command.
    /// </summary>
    private readonly PosSession _session;
    private readonly PermissionChecker _permissions;
    private readonly ILogger<CashboxViewModel> _logger;

    /// <summary>
    /// LoadAsync clears and refills this list, and SelectByNameAr searches it after a category is
    /// added.
    /// </summary>
    public ObservableCollection<ExpenseCategoryListing> Categories { get; } = [];

    /// <summary>
    /// Rebuilt from scratch by RefreshCashBookAsync. ReverseAsync picks its line from here through
    /// SelectedLine, and BuildExportSheet exports these rows.
    /// </summary>
    public ObservableCollection<CashBookRow> CashBook { get; } = [];

    /// <summary>حركات الدرج اليدويّة مع اتجاهاتها — إيداع تحويل لا مصروف، وتسليم عهدة.</summary>
    public IReadOnlyList<CodeChoice<string>> DrawerMoves { get; } =
    [
        new(DrawerMoveCodes.BankDrop, "إيداع في المصرف (خارج)"),
        new(DrawerMoveCodes.PayIn, "إيداع في الدرج (داخل)"),
        new(DrawerMoveCodes.HandoverOut, "تسليم نقد لشخص (خارج)"),
        new(DrawerMoveCodes.HandoverIn, "استلام نقد من شخص (داخل)"),
    ];

    /// <summary>
    /// The toolkit generates a public property with change notification for each of these fields,
    /// such as SelectedCategory and AmountText, and the bindings and commands use those properties.
    /// </summary>
    [ObservableProperty] private ExpenseCategoryListing? _selectedCategory;
    [ObservableProperty] private string _amountText = string.Empty;
    [ObservableProperty] private string _noteAr = string.Empty;
    [ObservableProperty] private string _newCategoryNameAr = string.Empty;
    [ObservableProperty] private string _errorMessageAr = string.Empty;
    [ObservableProperty] private string _summaryAr = string.Empty;
    [ObservableProperty] private string _cashBookTotalsAr = string.Empty;

    [ObservableProperty] private CashBookRow? _selectedLine;

    /// <summary>
    /// Starts as BankDrop, which is both the first entry in DrawerMoves and the result of the
    /// switch's fallback arm.
    /// </summary>
    [ObservableProperty] private string _drawerMove = DrawerMoveCodes.BankDrop;
    [ObservableProperty] private string _drawerAmountText = string.Empty;
    [ObservableProperty] private string _drawerNoteAr = string.Empty;

    /// <summary>الهوية المصادَقة خلال تأكيدٍ ثلاثيّ الأطراف، إن وَقَع — تُرفَق بسجل المراجعة للمصروف، لا للفئة.</summary>
    private Guid? _lastGrantApprover;

    /// <summary>
    /// Every dependency is required; a null argument throws here rather than failing later inside a
    /// command.
    /// </summary>
    public CashboxViewModel(
        ICashboxGateway gateway,
        PosSession session,
        PermissionChecker permissions,
        ILogger<CashboxViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(logger);

        _gateway = gateway;
        _session = session;
        _permissions = permissions;
        _logger = logger;
    }

    /// <summary>قبول موظّف مصادَق برمز آخر داخل هذا الطلب.</summary>
    public Func<Task<(Guid UserId, string DisplayNameAr)?>>? ApprovalPrompt { get; set; }

    /// <summary>
    /// حركة درج يدويّة على الورديّة المفتوحة: المبلغ والبيان لازمان، والاتجاه يؤخذ من نوع الحركة المختار.
    /// </summary>
    [RelayCommand]
    private async Task RecordDrawerCashAsync()
    {
        ErrorMessageAr = string.Empty;
        SummaryAr = string.Empty;

        // The shift id is captured once and used for the gateway request. If the shift closes
        // before the write, the gateway reports it through CashSessionNotOpenException.
        if (_session.CashSessionId is not { } shiftId)
        {
            ErrorMessageAr = NoOpenShiftAr;
            return;
        }

        // Zero and negative amounts are rejected along with text that doesn't parse. The parsed
        // value is in the minor unit that is later passed to Money.FromMilli.
        if (!MoneyEntry.TryParseWholeDinars(DrawerAmountText, out var amountMinor) || amountMinor <= 0)
        {
            ErrorMessageAr = "أدخل المبلغ بالدينار — عددًا صحيحًا أكبر من صفر.";
            return;
        }

        if (string.IsNullOrWhiteSpace(DrawerNoteAr))
        {
            ErrorMessageAr = "اكتب سبب الحركة. لا يخرج مال من الدرج ولا يدخله بلا بيان.";
            return;
        }

        // Both handover codes map to the same Handover kind and differ only in isInflow. Any code
        // not listed, BankDrop included, becomes an outgoing bank drop. For example, HandoverIn
        // gives (Handover, true).
        var (kind, isInflow) = DrawerMove switch
        {
            DrawerMoveCodes.PayIn => (DrawerCashKind.PayIn, true),
            DrawerMoveCodes.HandoverOut => (DrawerCashKind.Handover, false),
            DrawerMoveCodes.HandoverIn => (DrawerCashKind.Handover, true),
            _ => (DrawerCashKind.BankDrop, false),
        };

        // Drawer movements use the same permission and the same large-expense threshold as
        // expenses, checked against the entered amount.
        var approvedBy = await AuthoriseExpenseAsync(amountMinor);
        // A null result means permission was denied. AuthoriseAsync has already put the reason in
        // ErrorMessageAr.
        if (approvedBy is not { } actor)
        {
            return;
        }

        RecordedDrawerCash recorded;
        try
        {
            recorded = await _gateway.RecordDrawerCashAsync(new DrawerCashRequest(
                shiftId,
                kind,
                amountMinor,
                isInflow,
                DrawerNoteAr.Trim(),
                actor,
                _lastGrantApprover));
        }
        catch (CashSessionNotOpenException)
        {
            ErrorMessageAr = NoOpenShiftAr;
            return;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Recording a drawer cash movement failed.");
            ErrorMessageAr = "تعذّر تسجيل حركة النقد.";
            return;
        }

        // The direction comes from the signed amount the gateway returned, not from isInflow. For
        // example, a bank drop returned as -50000 reads "خرج من الدرج" and is shown as 50000.
        var directionAr = recorded.SignedAmountMinor < 0 ? "خرج من الدرج" : "دخل الدرج";
        var amountAr = MoneyText.FormatWholeDinars(Money.FromMilli(Math.Abs(recorded.SignedAmountMinor)));

        SummaryAr = string.Create(
            CultureInfo.InvariantCulture,
            $"سُجِّلت الحركة: {DrawerCashService.LabelAr(kind)} — {amountAr} {directionAr}. لا يمكن تعديلها ولا حذفها؛ تُصَحَّح بحركة معاكسة تبقى الاثنتان ظاهرتان في الدفتر.");

        // The inputs are cleared only on success, so after any failure the user can correct the
        // entry and try again.
        DrawerAmountText = string.Empty;
        DrawerNoteAr = string.Empty;

        await RefreshCashBookAsync();
    }

    /// <summary>
    /// يقرأ فئات المصاريف، ثم يُحمَّل دفتر الوردية أيضاً.
    /// </summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        // A failure to read categories is reported but does not stop the cash book from reloading
        // below.
        try
        {
            // The list is cleared before the read, so if the read fails the list stays empty
            // instead of keeping stale categories.
            Categories.Clear();
            foreach (var category in await _gateway.ReadCategoriesAsync())
            {
                Categories.Add(category);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Reading the expense categories failed.");
            ErrorMessageAr = "تعذّرت قراءة فئات المصاريف.";
        }

        await RefreshCashBookAsync();
    }

    /// <summary>
    /// يُعاد تحميل دفتر الورديّة المفتوحة مع مجموعَي الداخل والخارج. وحيث لا وردية مفتوحة ليس للدفتر
    /// ما يُقرأ، فيبقى فارغاً.
    /// </summary>
    [RelayCommand]
    private async Task RefreshCashBookAsync()
    {
        // Clearing first means that no shift, a null book and a read failure all leave an empty
        // book. Resetting SelectedLine stops a reversal from targeting a row that is no longer
        // listed.
        CashBook.Clear();
        CashBookTotalsAr = string.Empty;
        SelectedLine = null;

        if (_session.CashSessionId is not { } shiftId)
        {
            return;
        }

        try
        {
            var book = await _gateway.ReadCashBookAsync(shiftId);
            if (book is null)
            {
                return;
            }

            foreach (var line in book.Lines)
            {
                CashBook.Add(new CashBookRow(line));
            }

            // TotalOutMinor goes through Math.Abs so the outgoing total is shown without a minus
            // sign.
            CashBookTotalsAr =
                $"داخل {MoneyText.FormatWholeDinars(Money.FromMilli(book.TotalInMinor))} · "
                + $"خارج {MoneyText.FormatWholeDinars(Money.FromMilli(Math.Abs(book.TotalOutMinor)))}";
        }
        catch (Exception ex)
        {
            // This refresh never clears ErrorMessageAr, so a message set by the caller, such as
            // the already-reversed notice, stays visible after the reload.
            _logger.LogError(ex, "Reading the cash book failed.");
            ErrorMessageAr = "تعذّرت قراءة دفتر النقد.";
        }
    }

    /// <summary>
    /// عكسٌ بقيدٍ عكسيّ للسطر المحدَّد. تحديد سطرٍ عمداً لا إصلاحُ مُعرِّفٍ مكتوب يدوياً:
    /// هذا سطر من الدفتر، واختياره من القائمة انتقاء واعٍ من مصروفات هذه الورديّة. العكس لا يحذف
    /// شيئاً، فلا حقّ حصريّاً للمالك هنا — الصلاحيّة ومرجع الاعتماد فقط.
    /// </summary>
    [RelayCommand]
    private async Task ReverseAsync()
    {
        ErrorMessageAr = string.Empty;
        SummaryAr = string.Empty;

        if (SelectedLine is not { } line)
        {
            ErrorMessageAr = "اختر سطر مصروف من الدفتر لعمل قيد عكسي له.";
            return;
        }

        // Only lines that carry an ExpenseId can be reversed. Employee advances and supplier
        // payments get their own explanations, and any other class gets the generic prompt.
        if (line.Line.ExpenseId is not { } expenseId)
        {
            ErrorMessageAr = line.Line.Class switch
            {
                CashBookClass.EmployeeAdvance =>
                    "هذا السطر سلفةُ موظّف وليس مصروفًا — ولا يُعكَس من هنا؛ تُسوّى على راتب الموظّف.",
                CashBookClass.SupplierPayment =>
                    "هذا السطر تسديدُ مورّد وليس مصروفًا — ولا يُعكَس من هنا.",
                _ => "اختر سطر مصروف من الدفتر لعمل قيد عكسي له.",
            };
            return;
        }

        // A reversal line is itself refused, so reversals cannot be chained.
        if (line.Line.IsReversal)
        {
            ErrorMessageAr = "هذا السطر قيد عكسي أصلًا، ولا يُعكَس القيد العكسي.";
            return;
        }

        // The threshold is compared with the size of the line's amount whatever its sign. For
        // example, a line of -250000 is authorised as 250000.
        var approvedBy = await AuthoriseExpenseAsync(Math.Abs(line.Line.AmountMinor));
        if (approvedBy is not { } actor)
        {
            return;
        }

        try
        {
            await _gateway.ReverseAsync(expenseId, "قيد عكسي لمصروف مسجَّل", actor, _lastGrantApprover);
        }
        catch (ExpenseAlreadyReversedException)
        {
            ErrorMessageAr = "هذا المصروف مُعاد أصلًا بقيد عكسي.";
            await RefreshCashBookAsync();
            return;
        }
        catch (CashSessionNotOpenException)
        {
            ErrorMessageAr = NoOpenShiftAr;
            return;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Reversing an expense failed.");
            ErrorMessageAr = "تعذّر عمل القيد العكسي.";
            return;
        }

        SummaryAr = "سُجِّل قيد عكسي. المصروف الأصلي يبقى في الدفتر — الاثنان ظاهران.";
        await RefreshCashBookAsync();
    }

    /// <summary>إضافة فئة مصروف تتطلّب الصلاحيّة مع رمز اعتماد، ثم تُحدَّد الفئة الجديدة.</summary>
    [RelayCommand]
    private async Task AddCategoryAsync()
    {
        ErrorMessageAr = string.Empty;
        SummaryAr = string.Empty;

        if (string.IsNullOrWhiteSpace(NewCategoryNameAr))
        {
            ErrorMessageAr = "اكتب اسم الفئة.";
            return;
        }

        // A category always requires the approval PIN, whatever the amount, under the same
        // RecordCashExpense permission.
        var approvedBy = await AuthoriseAsync(requireApprovalPin: true);
        if (approvedBy is not { } actor)
        {
            return;
        }

        try
        {
            // The trimmed name is saved, shown in the summary and used to find the new category
            // again after the reload.
            var name = NewCategoryNameAr.Trim();
            await _gateway.CreateCategoryAsync(name, actor);
            NewCategoryNameAr = string.Empty;
            SummaryAr = $"أُضيفت الفئة: {name}.";
            // LoadAsync catches its own failures, so an error here sets ErrorMessageAr while the
            // success summary stays.
            await LoadAsync();
            // If no category matches the name exactly, the current selection is left as it is.
            SelectByNameAr(name);
        }
        catch (DuplicateExpenseCategoryException)
        {
            ErrorMessageAr = "هذه الفئة موجودة أصلًا.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Creating an expense category failed.");
            ErrorMessageAr = "تعذّرت إضافة الفئة.";
        }
    }

    /// <summary>
    /// التسجيل إلى الوردية المفتوحة ـ المستخدم والمصاحِب يؤخذان منها ولا يؤتى بهما من ربطة الواجهة.
    /// يُعاد تحميل الدفتر بعد التسجيل لأنّ المصروف سطرٌ فيه ينقص رصيد الدرج المعروض.
    /// </summary>
    [RelayCommand]
    private async Task RecordAsync()
    {
        ErrorMessageAr = string.Empty;
        SummaryAr = string.Empty;

        if (_session.CashSessionId is not { } shiftId)
        {
            ErrorMessageAr = NoOpenShiftAr;
            return;
        }

        // An expense with no category is refused before any authorisation prompt.
        if (SelectedCategory is not { } category)
        {
            ErrorMessageAr = "اختر فئة المصروف. لا يُسجَّل مصروف بلا فئة.";
            return;
        }

        if (!MoneyEntry.TryParseWholeDinars(AmountText, out var amountMinor) || amountMinor <= 0)
        {
            ErrorMessageAr = "أدخل المبلغ بالدينار — عددًا صحيحًا أكبر من صفر.";
            return;
        }

        var approvedBy = await AuthoriseExpenseAsync(amountMinor);
        if (approvedBy is not { } actor)
        {
            return;
        }

        try
        {
            // Unlike drawer movements, the note is optional here; an empty note is sent as an
            // empty string.
            await _gateway.RecordAsync(new ExpenseRequest(
                shiftId,
                category.Id,
                amountMinor,
                NoteAr.Trim(),
                actor,
                _lastGrantApprover));
        }
        catch (CashSessionNotOpenException)
        {
            ErrorMessageAr = NoOpenShiftAr;
            return;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Recording an expense failed.");
            ErrorMessageAr = "تعذّر تسجيل المصروف.";
            return;
        }

        SummaryAr =
            $"سُجِّل مصروف {MoneyText.FormatWholeDinars(Money.FromMilli(amountMinor))} — {category.NameAr}. "
            + "خُصم من نقد الورديّة، ولا يمكن تعديله؛ يُصحَّح بقيد عكسي.";

        // As with drawer movements, the inputs are cleared only after a successful write.
        AmountText = string.Empty;
        NoteAr = string.Empty;

        await RefreshCashBookAsync();
    }

    /// <summary>يُطلَب رمز الاعتماد حين يبلغ المبلغ عتبة المصروف الكبير.</summary>
    private async Task<Guid?> AuthoriseExpenseAsync(long amountMinor)
    {
        // The thresholds are read on every call, so a change to them takes effect on the next
        // command.
        var thresholds = await _gateway.ReadApprovalThresholdsAsync();
        // The threshold check's result becomes requireApprovalPin, so amounts below the
        // large-expense threshold need only the permission.
        return await AuthoriseAsync(thresholds.NeedsApproval(OwnerApprovalMatrix.For("LargeExpense"), amountMinor));
    }

    /// <summary>
    /// يتحقّق من صلاحيّة تسجيل المصاريف، ومن رمز الاعتماد حيث يُشترط. يُعيد معرّف المستخدم الفاعل،
    /// أو null إن لم تُمنَح الصلاحيّة.
    /// </summary>
    private async Task<Guid?> AuthoriseAsync(bool requireApprovalPin = true)
    {
        // This is thrown outside the commands' try blocks, so it ends the command as an exception
        // rather than becoming a message.
        var user = _session.User ?? throw new InvalidOperationException(
            "No user is signed in; an expense attributed to nobody is not permitted.");

        var actorId = _session.RequireActingAppUserId();

        // When ApprovalPrompt is not set, CancelledPrompt answers null, so an approval that the
        // grant needs cannot be given.
        var grant = await _permissions.RequireAsync(
            user,
            PosPermission.RecordCashExpense,
            requireApprovalPin: requireApprovalPin,
            promptForApproval: ApprovalPrompt ?? CancelledPrompt);

        if (!grant.Granted)
        {
            // The stored approver is cleared on denial so that an approver from an earlier command
            // is never attached to a later write.
            _lastGrantApprover = null;
            ErrorMessageAr = grant.MessageAr;
            return null;
        }

        // Can be null when no PIN was required. The gateway then gets no approver.
        _lastGrantApprover = grant.ApprovedByAppUserId;
        return actorId;
    }

    /// <summary>جدول دفتر نقد الورديّة للتصدير؛ لا جدول حين يكون الدفتر فارغاً.</summary>
    public ExportSheet? BuildExportSheet()
    {
        // Returning null means an empty book produces no sheet.
        if (CashBook.Count == 0)
        {
            return null;
        }

        var sheet = new ExportSheet(
            "دفتر النقد",
        [
            "الحركة", "الاتجاه", "المبلغ (د.ع)", "التفصيل", "المستخدم",
        ]);

        foreach (var row in CashBook)
        {
            sheet.Add(
            [
                ExportCell.Of(row.ClassAr),
                ExportCell.Of(row.DirectionAr),
                ExportCell.Money(Math.Abs(row.Line.AmountMinor)),
                ExportCell.Of(row.DetailAr),
                ExportCell.Of(row.ActorAr),
            ]);
        }

        // The note marks the sheet as movements only; the expected drawer balance is not part of
        // it.
        sheet.NotesAr.Add("لا يتضمّن هذا الملف الرصيد المتوقَّع في الدرج — يُعرف بعد تسليم العدّ.");

        return sheet;
    }

    /// <summary>
    /// Uses an exact ordinal match on the Arabic name, so the same text with different spacing or
    /// forms does not match.
    /// </summary>
    private void SelectByNameAr(string nameAr)
    {
        foreach (var category in Categories)
        {
            if (string.Equals(category.NameAr, nameAr, StringComparison.Ordinal))
            {
                SelectedCategory = category;
                return;
            }
        }
    }

    /// <summary>
    /// Used as the fallback approval prompt, it completes at once with no approver.
    /// </summary>
    private static Task<(Guid UserId, string DisplayNameAr)?> CancelledPrompt() =>
        Task.FromResult<(Guid, string)?>(null);

    /// <summary>رسالة إيقاف المعاملة حين لا ورديّة مفتوحة.</summary>
    public const string NoOpenShiftAr =
        "لا توجد ورديّة مفتوحة. افتح الورديّة أولًا — لا يمكن تسجيل مصروف على درج مُقفل.";

    /// <summary>رموز أنواع حركات الدرج اليدويّة المعروضة في DrawerMoves.</summary>
    public static class DrawerMoveCodes
    {
        /// <summary>
        /// These strings are the values DrawerMove holds and that the switch in
        /// RecordDrawerCashAsync matches.
        /// </summary>
        public const string PayIn = "PayIn";
        public const string BankDrop = "BankDrop";
        public const string HandoverOut = "HandoverOut";
        public const string HandoverIn = "HandoverIn";
    }
}
