using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;

using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.Logging;

using AlsaNor.Core;

using AlsaNor.Core.Security;

using AlsaNor.Data.Identity;

using AlsaNor.Data.Sales;

using AlsaNor.Desktop.Security;

using AlsaNor.Desktop.Session;

using AlsaNor.Hardware.Printing;

using AlsaNor.Printing.Receipts;



namespace AlsaNor.Desktop.ViewModels;



/// <summary>The shift screen: open the till, count it, close it. Closing is the variance audit.</summary>

public sealed partial class ShiftViewModel : ObservableObject

{

    private readonly ICashSessionGateway _sessions;

    private readonly IReceiptPrinter     _printer;

    private readonly PermissionChecker   _permissions;

    private readonly PosSession          _session;

    private readonly ILogger<ShiftViewModel> _logger;



    [ObservableProperty] private string        _openingFloatText   = "0";

    [ObservableProperty] private string        _countedCashText    = "0";

    [ObservableProperty] private string        _varianceReason     = string.Empty;

    [ObservableProperty] private string        _summaryAr          = string.Empty;

    [ObservableProperty] private string        _errorMessageAr     = string.Empty;

    [ObservableProperty] private ClosedCashSession? _lastClose;



    /// <summary>
    /// True once the count is submitted and awaiting the owner. The count is ONE submission per
    /// shift, so a cashier who sees a rejection is not left staring at fields that will now be
    /// refused for ever: [Recount] clears the submission and opens them again.
    /// </summary>
    [ObservableProperty] private bool _isCountLocked;



    /// <summary>The drawer count already submitted for this shift, if any.</summary>
    private long? _submittedCountMinor;



    /// <summary>The cashier who closed <see cref="LastClose"/>.</summary>
    private Guid? _lastCloseAppUserId;



    /// <summary>True while this device holds an open shift.</summary>
    public bool HasOpenShift => _session.CashSessionId is not null;

    public ShiftViewModel(
        ICashSessionGateway sessions,
        IReceiptPrinter     printer,
        PermissionChecker   permissions,
        PosSession          session,
        ILogger<ShiftViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        ArgumentNullException.ThrowIfNull(printer);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(logger);

        _sessions    = sessions;
        _printer     = printer;
        _permissions = permissions;
        _session     = session;
        _logger      = logger;
    }



    /// <summary>Asks for the owner's approval when an action needs it; unset means cancelled.</summary>
    public Func<Task<(Guid ApprovedByAppUserId, string Passcode)?>>? ApprovalPrompt { get; set; }



    /// <summary>
    /// Who is taking over the drawer - a SECOND authentication, distinct from the owner's
    /// approval: [Hand over the drawer] closes the outgoing cashier's own shift, so the
    /// incoming one must be proven here as well.
    /// </summary>
    public Func<Task<(Guid ApprovedByAppUserId, string Passcode)?>>? IncomingCashierPrompt
    {
        get; set;
    }



    // --- Commands. ---



    /// <summary>Finds the acting cashier's open shift, if there is one.</summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        ErrorMessageAr = string.Empty;

        // The shift BELONGS to an employee: find theirs and nobody else's. The acting user is
        // resolved from the open session itself.
        var appUserId = _session.RequireActingAppUserId();
        var open = await _sessions.FindOpenAsync(appUserId).ConfigureAwait(true);
        // A locked count belongs to the shift it was submitted on; a different shift starts unlocked.
        if (open != _session.CashSessionId)
        {
            ReleaseCount();
        }
        // A null result clears any shift this device was holding, which also enables printing the
        // last report.
        _session.CashSessionId = open;
        OnPropertyChanged(nameof(HasOpenShift));
    }



    [RelayCommand]
    private async Task OpenShiftAsync()
    {
        ErrorMessageAr = string.Empty;

        if (!MoneyEntry.TryParseWholeDinars(OpeningFloatText, out var openingMinor))
        {
            ErrorMessageAr = "أدخل رصيدًا افتتاحيًّا صحيحًا بالدينار.";
            return;
        }

        // The shift belongs to the cashier standing at the counter.
        var appUserId = _session.RequireActingAppUserId();

        // If a shift is already open, do not throw that back as a crash. The exception carries
        // the EXISTING shift's id: point the session at the shift that was already there rather
        // than stranding the cashier on a screen with no way forward.
        try
        {
            var opened = await _sessions.OpenAsync(appUserId, openingMinor).ConfigureAwait(true);
            _session.CashSessionId = opened.CashSessionId;
            SummaryAr              = $"فُتحت الورديّة {opened.SessionNumber} ليوم {opened.BusinessDate}.";
        }
        catch (CashSessionAlreadyOpenException alreadyOpen)
        {
            // The session adopts the existing shift's id, so the screen moves on to that shift
            // instead of reporting a crash.
            _session.CashSessionId = alreadyOpen.ExistingSessionId;
            ErrorMessageAr         = alreadyOpen.ArabicMessage;
        }

        OnPropertyChanged(nameof(HasOpenShift));
    }



    [RelayCommand]
    private async Task CloseShiftAsync()
    {
        ErrorMessageAr = string.Empty;

        if (_session.CashSessionId is not { } shiftId)
        {
            ErrorMessageAr = "لا توجد ورديّة مفتوحة.";
            return;
        }

        // After a rejection the fields are locked; the figure already submitted is the one that
        // goes again (see [Recount]).
        long countedMinor;
        // A locked submission wins over whatever is in the text box, so editing the field after a
        // rejection cannot change the figure sent.
        if (_submittedCountMinor is { } submitted)
        {
            countedMinor = submitted;
        }
        else if (!MoneyEntry.TryParseWholeDinars(CountedCashText, out countedMinor))
        {
            ErrorMessageAr = "أدخل المبلغ المعدود بالدينار.";
            return;
        }

        var actingUser   = _session.User ?? throw new InvalidOperationException(
            "No user is signed in; a shift close attributed to nobody is not permitted.");
        var actingUserId = _session.RequireActingAppUserId();

        CashSessionSnapshot shift;
        try
        {
            // The shift is read before authorising so the owner check compares against who
            // actually opened it, not against the cashier standing at the counter.
            shift = await _sessions.PeekAsync(shiftId).ConfigureAwait(true);
        }
        catch (CashSessionNotOpenException missing)
        {
            DropStaleShift(missing);
            return;
        }

        var authority = await AuthoriseCloseAsync(actingUser, shift).ConfigureAwait(true);
        if (!authority.Allowed)
        {
            return;
        }

        ClosedCashSession close;
        try
        {
            close = await _sessions.CloseAsync(
                shiftId, actingUserId, countedMinor, VarianceReason, authority.ApprovedByAppUserId)
                .ConfigureAwait(true);
        }
        catch (CashSessionNotOpenException missing)
        {
            DropStaleShift(missing);
            return;
        }
        catch (UnauthorizedAccessException)
        {
            ErrorMessageAr = "إغلاق ورديّة مستخدم آخر يحتاج موافقة المالك.";
            return;
        }
        catch (CashVarianceReasonRequiredException missingReason)
        {
            // A rejection: the cashier gives a reason and submits again on the same shift. The
            // fields lock until then, so echo the submitted figure rather than have it keyed in
            // again for nothing.
            CommitToCount(countedMinor);
            ErrorMessageAr = missingReason.ArabicMessage;
            return;
        }
        catch (CashCountAlreadySubmittedException alreadySubmitted)
        {
            // A concurrent submit won the race; adopt its figure rather than overwriting it.
            CommitToCount(alreadySubmitted.SubmittedCountMinor);
            ErrorMessageAr = alreadySubmitted.ArabicMessage;
            return;
        }

        LastClose = close;
        // The close is attributed to the signed-in cashier, and only that cashier may later print
        // its report.
        _lastCloseAppUserId = actingUserId;
        // Clearing the id before the report is printed is what lets the print command run; a live
        // shift id blocks printing.
        _session.CashSessionId = null;

        // The cashier closed their own shift; there is no count left to lock for anyone.
        ReleaseCount();

        SummaryAr = DescribeVariance(close);
        OnPropertyChanged(nameof(HasOpenShift));
    }



    /// <summary>
    /// An assisted drawer hand-over: the outgoing cashier's shift closes on the count, with the
    /// variance audit, and the receiving cashier's shift opens with that count as its float.
    /// </summary>
    [RelayCommand]
    private async Task HandOverDrawerAsync()
    {
        ErrorMessageAr = string.Empty;
        SummaryAr      = string.Empty;

        if (_session.CashSessionId is not { } shiftId)
        {
            ErrorMessageAr = "لا توجد ورديّة مفتوحة تُسلَّم.";
            return;
        }

        long countedMinor;
        // The same rule as closing: once a count is locked, the hand-over sends that figure and
        // ignores the text box.
        if (_submittedCountMinor is { } submitted)
        {
            countedMinor = submitted;
        }
        else if (!MoneyEntry.TryParseWholeDinars(CountedCashText, out countedMinor))
        {
            ErrorMessageAr = "أدخل المبلغ المعدود بالدينار قبل التسليم.";
            return;
        }

        var actingUser   = _session.User ?? throw new InvalidOperationException(
            "No user is signed in; a drawer handed over by nobody is not permitted.");
        var actingUserId = _session.RequireActingAppUserId();

        CashSessionSnapshot shift;
        try
        {
            // As with a close, the shift is read first so the owner approval is requested only
            // when the drawer belongs to someone else.
            shift = await _sessions.PeekAsync(shiftId).ConfigureAwait(true);
        }
        catch (CashSessionNotOpenException missing)
        {
            DropStaleShift(missing);
            return;
        }

        var authority = await AuthoriseCloseAsync(actingUser, shift).ConfigureAwait(true);
        if (!authority.Allowed)
        {
            return;
        }

        // The RECEIVING cashier proves who they are too - the owner's approval is not a
        // cashier's passcode.
        var identified = await _permissions
            .IdentifyAsync(IncomingCashierPrompt ?? CancelledPrompt)
            .ConfigureAwait(true);
        if (identified is null)
        {
            ErrorMessageAr = "لم يُؤكَّد استلام الكاشير الجديد. لم يتغيّر شيء.";
            return;
        }

        // Handing the drawer to yourself would close and reopen your own shift under the same
        // user, so it is refused before the gateway is called.
        if (identified.AppUserId == actingUserId)
        {
            ErrorMessageAr = "الدرج بيدك أصلًا. اختر الكاشير الذي يستلمه.";
            return;
        }

        CashDrawerHandover handover;
        try
        {
            handover = await _sessions.HandoverAsync(
                shiftId, actingUserId, identified.AppUserId,
                countedMinor, VarianceReason, authority.ApprovedByAppUserId)
                .ConfigureAwait(true);
        }
        catch (CashSessionNotOpenException missing)
        {
            DropStaleShift(missing);
            return;
        }
        catch (CashSessionAlreadyOpenException)
        {
            ErrorMessageAr = "الكاشير المستلِم لديه ورديّة مفتوحة على هذا الجهاز. عليه إغلاقها أوّلًا.";
            return;
        }
        catch (UnauthorizedAccessException)
        {
            ErrorMessageAr = "تسليم ورديّة مستخدم آخر يحتاج موافقة المالك.";
            return;
        }
        catch (CashVarianceReasonRequiredException missingReason)
        {
            // A rejection: nothing closed, nothing opened. Echo the submitted figure, as with a
            // close - the fields are locked again.
            CommitToCount(countedMinor);
            ErrorMessageAr = missingReason.ArabicMessage;
            return;
        }
        catch (CashCountAlreadySubmittedException alreadySubmitted)
        {
            CommitToCount(alreadySubmitted.SubmittedCountMinor);
            ErrorMessageAr = alreadySubmitted.ArabicMessage;
            return;
        }

        // The outgoing shift's close is what the report prints; the receiving shift is not held
        // here.
        LastClose = handover.HandedOver;

        // The [Print shift report] belongs to the cashier who OWNED the closing shift - resolved
        // above from the signed-in user - not to whoever walks up afterwards.
        _lastCloseAppUserId = actingUserId;

        // The signed-in cashier no longer holds a shift on this device.
        _session.CashSessionId = null;
        ReleaseCount();
        OnPropertyChanged(nameof(HasOpenShift));

        // The float text is built from the counted figure, since the receiving shift opens with
        // the count as its float.
        var floatText = MoneyText.FormatWholeDinars(Money.FromMilli(countedMinor));
        SummaryAr = string.Create(
            CultureInfo.InvariantCulture,
            $"سُلِّم الدرج. ورديّتك أُغلقت، والورديّة {handover.Received.SessionNumber} فُتحت باسم {identified.DisplayName} برصيد افتتاحيّ {floatText} د.ع. {DescribeVariance(handover.HandedOver)}");
    }



    /// <summary>
    /// Discards the drawer count that was submitted but never accepted, with the owner's
    /// approval, so the drawer can be counted again.
    /// </summary>
    [RelayCommand]
    private async Task RecountAsync()
    {
        ErrorMessageAr = string.Empty;

        // Recount needs both an open shift and a locked submission; with either missing there is
        // nothing to discard.
        if (_session.CashSessionId is not { } shiftId || _submittedCountMinor is null)
        {
            ErrorMessageAr = "لا يوجد عدّ مسجّل لإلغائه.";
            return;
        }

        var actingUser = _session.User ?? throw new InvalidOperationException(
            "No user is signed in; a discarded drawer count attributed to nobody is not permitted.");

        var grant = await _permissions
            .RequireAsync(actingUser, PosPermission.RecountDrawer, ApprovalPrompt ?? CancelledPrompt)
            .ConfigureAwait(true);
        if (!grant.Granted)
        {
            ErrorMessageAr = string.IsNullOrEmpty(grant.MessageAr)
                ? "إلغاء العدّ المسجّل يحتاج موافقة المالك."
                : grant.MessageAr;
            return;
        }

        try
        {
            // The local lock is released only after the gateway confirms the clear, so a failure
            // leaves the fields locked on the old figure.
            await _sessions.ClearSubmittedCountAsync(
                shiftId, _session.RequireActingAppUserId(), grant.ApprovedByAppUserId).ConfigureAwait(true);
        }
        catch (CashSessionNotOpenException missing)
        {
            DropStaleShift(missing);
            return;
        }
        catch (UnauthorizedAccessException)
        {
            ErrorMessageAr = "إلغاء العدّ المسجّل يحتاج موافقة المالك.";
            return;
        }

        ReleaseCount();
        SummaryAr = "أُلغي العدّ المسجّل. أعد عدّ الدرج.";
    }



    /// <summary>
    /// Prints the Z report of the shift the signed-in cashier last closed, then records that it
    /// was printed.
    /// </summary>
    [RelayCommand]
    private async Task PrintShiftReportAsync()
    {
        ErrorMessageAr = string.Empty;

        // A live shift cannot print its own Z report: that is the reconciliation of things that
        // have already happened, and this shift has not.
        if (_session.CashSessionId is not null)
        {
            ErrorMessageAr = "تُطبع ورقة الورديّة بعد إغلاقها. أغلق الورديّة أوّلًا.";
            return;
        }

        var close = LastClose;
        if (close is null)
        {
            ErrorMessageAr = "لا توجد ورديّة لطباعة تقريرها.";
            return;
        }

        // The report belongs to the cashier who closed the shift; nobody else prints it here.
        if (_session.User?.AppUserId != _lastCloseAppUserId)
        {
            ErrorMessageAr = "لا توجد ورديّة لطباعة تقريرها.";
            return;
        }

        var shiftId = close.CashSessionId;

        try
        {
            var document = await _sessions.ComposeShiftReportAsync(shiftId).ConfigureAwait(true);
            if (document is null)
            {
                ErrorMessageAr = "لا توجد ورديّة بهذا الرقم لطباعة تقريرها.";
                return;
            }

            // No cancellation is passed, so a print once started is not abandoned from this
            // screen.
            await _printer.PrintAsync(document, CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ErrorMessageAr = "تعذّرت طباعة تقرير الورديّة. اضغط [طباعة تقرير الورديّة] مرّة أخرى.";
            _logger.LogError(ex, "The shift report for {CashSessionId} could not be printed", shiftId);
            return;
        }

        // Record OUTSIDE the print guard: a failure here must not be reported as a failed print
        // (the paper already came out).
        try
        {
            // A failure to mark is only logged; the cashier sees no error because the report
            // already printed, and pressing print again would print a second copy.
            await _sessions.MarkZReportPrintedAsync(shiftId).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex,
                "The Z report for {CashSessionId} was printed but could not be marked",
                shiftId);
        }
    }



    // --- Helpers. ---



    /// <summary>
    /// Locks the count on the submitted figure and shows it, so the next submission sends that
    /// figure rather than demanding the cashier key it in a second time.
    /// </summary>
    private void CommitToCount(long countedMinor)
    {
        _submittedCountMinor = countedMinor;
        CountedCashText = MoneyText.FormatWholeDinars(Money.FromMilli(countedMinor));
        IsCountLocked   = true;
    }



    /// <summary>The fields open and the submitted figure is forgotten.</summary>
    private void ReleaseCount()
    {
        _submittedCountMinor = null;
        IsCountLocked        = false;
    }



    /// <summary>Decides whether the signed-in cashier may close <paramref name="shift"/>, and whose
    /// approval stamps it if not.</summary>
    /// <remarks>
    /// Closing your own shift is the ordinary path; closing someone else's needs the owner's
    /// approval.
    /// </remarks>
    private async Task<CloseAuthority> AuthoriseCloseAsync(SignedInUser actingUser, CashSessionSnapshot shift)
    {
        if (shift.OpenedByAppUserId == actingUser.AppUserId)
        {
            // Closing your own shift stamps no approver; the gateway receives null.
            return new CloseAuthority(true, ApprovedByAppUserId: null);
        }

        var grant = await _permissions
            .RequireAsync(actingUser, PosPermission.CloseAnotherUsersShift, ApprovalPrompt ?? CancelledPrompt)
            .ConfigureAwait(true);

        // A grant without an approver id is treated as refused, so a close of another cashier's
        // shift always carries the approving owner.
        if (grant is { Granted: true, ApprovedByAppUserId: { } ownerId })
        {
            return new CloseAuthority(true, ownerId);
        }

        ErrorMessageAr = string.IsNullOrEmpty(grant.MessageAr)
            ? "إغلاق ورديّة مستخدم آخر يحتاج موافقة المالك."
            : grant.MessageAr;
        return new CloseAuthority(false, null);
    }



    /// <summary>The resolved authority to close a shift.</summary>
    private readonly record struct CloseAuthority(bool Allowed, Guid? ApprovedByAppUserId);



    /// <summary>
    /// Used when no prompt is wired up; it resolves to null, which the permission checks treat as a
    /// cancelled approval.
    /// </summary>
    private static Task<(Guid, string)?> CancelledPrompt() => Task.FromResult<(Guid, string)?>(null);



    /// <summary>
    /// The register says the shift is gone: stop holding its ghost and say so. Shared by every
    /// path that holds the drawer's id, because they all find out the same way - when a gateway
    /// throws [CashSessionNotOpenException].
    /// </summary>
    private void DropStaleShift(CashSessionNotOpenException missing)
    {
        // Dropping the id also forgets any locked count, because that count belonged to the shift
        // that is gone.
        _session.CashSessionId = null;
        ReleaseCount();
        ErrorMessageAr = missing.ArabicMessage;
        OnPropertyChanged(nameof(HasOpenShift));
    }



    private static string DescribeVariance(ClosedCashSession close)
    {
        var expectedText = MoneyText.FormatWholeDinars(Money.FromMilli(close.ExpectedCashMinor));
        var countedText  = MoneyText.FormatWholeDinars(Money.FromMilli(close.CountedCashMinor));

        // An exact match gets its own message with no direction word.
        if (close.VarianceMinor == 0)
        {
            return $"الدرج مطابق. المتوقّع {expectedText}، المعدود {countedText}.";
        }

        // A negative variance is a shortfall, for example expected 100000 and counted 95000 gives
        // -5000; a positive one is an overage.
        var direction = close.VarianceMinor < 0 ? "عجز" : "زيادة";
        // The sign is carried by the word, so only the magnitude is formatted.
        var magnitude = MoneyText.FormatWholeDinars(Money.FromMilli(Math.Abs(close.VarianceMinor)));
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{direction} {magnitude}. المتوقّع {expectedText}، المعدود {countedText}.");
    }
}
