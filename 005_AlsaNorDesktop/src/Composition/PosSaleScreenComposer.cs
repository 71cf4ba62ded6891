using DepInj = Microsoft.Extensions.DependencyInjection;
using Data = AlsaNor.Data;
using Hosting = Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Core = AlsaNor.Core;
using AlsaNor.Core.Security;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Search;
using AlsaNor.Data.Settings;
using AlsaNor.Core.Time;
using AlsaNor.Desktop.Security;
using AlsaNor.Desktop.Services;
using AlsaNor.Desktop.Session;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Core.Pricing;

namespace AlsaNor.Desktop.Composition;

/// <summary>
/// Wires every prompt the sale screen's view model asks for once the host has started. An unset
/// prompt means refusal downstream, so every slot is checked at start and a missing one throws
/// instead of failing in silence.
/// </summary>
public sealed class PosSaleScreenComposer(
    PosSaleViewModel sale,
    PosSession session,
    ISaleDialogs dialogs,
    ICustomerCreditReader credit,
    IPosCustomerDirectory customers,
    Data.Identity.IPinAuthenticator approvals,
    PermissionChecker permissions,
    IApprovalPrompter prompter,
    CashDrawerService drawer,
    ISaleHistoryGateway history,
    PharmacySettingsStore settings,
    LineDiscountApprovalRecorder discountApprovals,
    ItemBatchStore batches,
    BatchOverrideRecorder batchOverrides,
    Core.Time.BusinessCalendar calendar,
    ILogger<SaleHistoryViewModel> historyLogger
    ) : Hosting.IHostedService
{
    private readonly PosSaleViewModel _sale = sale ?? throw new ArgumentNullException(nameof(sale));
    private readonly PosSession _session = session ?? throw new ArgumentNullException(nameof(session));
    private readonly ISaleDialogs _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
    private readonly ICustomerCreditReader _credit = credit ?? throw new ArgumentNullException(nameof(credit));
    private readonly IPosCustomerDirectory _customers = customers ?? throw new ArgumentNullException(nameof(customers));
    private readonly Data.Identity.IPinAuthenticator _approvals = approvals ?? throw new ArgumentNullException(nameof(approvals));
    private readonly PermissionChecker _permissions = permissions ?? throw new ArgumentNullException(nameof(permissions));
    private readonly IApprovalPrompter _prompter = prompter ?? throw new ArgumentNullException(nameof(prompter));
    private readonly CashDrawerService _drawer = drawer ?? throw new ArgumentNullException(nameof(drawer));
    private readonly ISaleHistoryGateway _history = history ?? throw new ArgumentNullException(nameof(history));
    private readonly PharmacySettingsStore _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    private readonly LineDiscountApprovalRecorder _discountApprovals = discountApprovals ?? throw new ArgumentNullException(nameof(discountApprovals));
    private readonly BusinessCalendar _calendar = calendar ?? throw new ArgumentNullException(nameof(calendar));
    private readonly ItemBatchStore _batches = batches ?? throw new ArgumentNullException(nameof(batches));
    private readonly BatchOverrideRecorder _batchOverrides = batchOverrides ?? throw new ArgumentNullException(nameof(batchOverrides));
    private readonly ILogger<SaleHistoryViewModel> _historyLogger = historyLogger ?? throw new ArgumentNullException(nameof(historyLogger));

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Every slot is assigned before any check runs, so the checks that follow test this
        // composer's own wiring. A slot dropped from Wire, or a view model that clears one, stops
        // the host at start instead of surfacing at the till.
        Wire();
        // These checks throw InvalidOperationException from StartAsync, which the generic host
        // treats as a failed start, so the till never opens with a slot unset.
        RequireEveryCommitPathPromptIsWired(_sale);
        RequireTheNoSaleDrawerIsWired(_sale);
        RequireTheCustomerPickerIsWired(_sale);
        RequireTheItemSearchIsWired(_sale);
        RequireTheQuantityBoxIsWired(_sale);
        RequireTheLineDiscountIsWired(_sale);
        RequireTheInvoiceDiscountIsWired(_sale);
        RequireHoldAndRecallAreWired(_sale);
        RequireTheSaleReturnIsWired(_sale);
        RequireTheBatchPickerIsWired(_sale);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Nothing is unwired on stop; the delegates stay on the view model for as long as the view
    /// model lives.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Refuses a sale view model whose commit gate lost a prompt, naming the slot.
    /// </summary>
    public static void RequireEveryCommitPathPromptIsWired(PosSaleViewModel sale)
    {
        ArgumentNullException.ThrowIfNull(sale);
        if (sale.PaymentPrompt is null)
        {
            throw new InvalidOperationException(
                $"{nameof(PosSaleViewModel)}.{nameof(PosSaleViewModel.PaymentPrompt)} is unset, so F10 " +
                "would refuse every sale. The composition root owns it.");
        }
        if (sale.ShortagePrompt is null)
        {
            throw new InvalidOperationException(
                $"{nameof(PosSaleViewModel)}.{nameof(PosSaleViewModel.ShortagePrompt)} is unset, so any " +
                "basket with a shortage would be refused rather than signed. The composition root owns it.");
        }
    }

    /// <summary>
    /// Refuses a sale view model whose no-sale drawer path has no prompt to answer, naming the slot.
    /// Without it a window would fail at F11 rather than here.
    /// </summary>
    public static void RequireTheNoSaleDrawerIsWired(PosSaleViewModel sale)
    {
        ArgumentNullException.ThrowIfNull(sale);
        if (sale.OpenDrawerPrompt is null)
        {
            throw new InvalidOperationException(
                $"{nameof(PosSaleViewModel)}.{nameof(PosSaleViewModel.OpenDrawerPrompt)} is unset, so F11 " +
                "could not open the drawer and a cashier holding a customer's cash after a receipt that " +
                "would not compose has no way into the till at all. The composition root owns it.");
        }
    }

    /// <summary>
    /// Refuses a sale view model whose customer link has no picker, naming the slot. With this unset
    /// F6 attaches no customer and every credit sale is refused.
    /// </summary>
    public static void RequireTheCustomerPickerIsWired(PosSaleViewModel sale)
    {
        ArgumentNullException.ThrowIfNull(sale);
        if (sale.CustomerPrompt is null)
        {
            throw new InvalidOperationException(
                $"{nameof(PosSaleViewModel)}.{nameof(PosSaleViewModel.CustomerPrompt)} is unset, so F6 " +
                "could attach no customer and every credit sale in the pharmacy would be refused by the " +
                "sales CHECK. The composition root owns it.");
        }
    }

    /// <summary>
    /// Refuses a sale view model whose item search has no picker, naming the slot. With this unset
    /// F2 opens nothing and items without a barcode are unreachable at the till.
    /// </summary>
    public static void RequireTheItemSearchIsWired(PosSaleViewModel sale)
    {
        ArgumentNullException.ThrowIfNull(sale);
        if (sale.ItemSearchPrompt is null)
        {
            throw new InvalidOperationException(
                $"{nameof(PosSaleViewModel)}.{nameof(PosSaleViewModel.ItemSearchPrompt)} is unset, so F2 " +
                "could open no picker and every drug pulled from the bundled catalogue — which carries " +
                "no barcode — would be unreachable at the till. The composition root owns it.");
        }
    }

    /// <summary>
    /// Refuses a sale view model whose quantity edit has no box to type into, naming the slot. With
    /// this unset F3 opens nothing.
    /// </summary>
    public static void RequireTheQuantityBoxIsWired(PosSaleViewModel sale)
    {
        ArgumentNullException.ThrowIfNull(sale);
        if (sale.QuantityPrompt is null)
        {
            throw new InvalidOperationException(
                $"{nameof(PosSaleViewModel)}.{nameof(PosSaleViewModel.QuantityPrompt)} is unset, so F3 " +
                "could open no number box and a quantity could only be reached one keypress at a time. " +
                "The composition root owns it.");
        }
    }

    /// <summary>
    /// Refuses a sale view model whose line discount has no box to ask through, naming the slot. With
    /// this unset F4 opens nothing and no line can be discounted at all.
    /// </summary>
    public static void RequireTheLineDiscountIsWired(PosSaleViewModel sale)
    {
        ArgumentNullException.ThrowIfNull(sale);
        if (sale.LineDiscountPrompt is null)
        {
            throw new InvalidOperationException(
                $"{nameof(PosSaleViewModel)}.{nameof(PosSaleViewModel.LineDiscountPrompt)} is unset, so F4 " +
                "could open no amount box and a line could not be discounted at all. The composition root " +
                "owns it.");
        }
    }

    /// <summary>
    /// Same shape for the invoice-level discount. Without it F5 refuses every attempt — there is no
    /// way to ask the cashier for an amount, let alone a PIN.
    /// </summary>
    public static void RequireTheInvoiceDiscountIsWired(PosSaleViewModel sale)
    {
        ArgumentNullException.ThrowIfNull(sale);
        if (sale.InvoiceDiscountPrompt is null)
        {
            throw new InvalidOperationException(
                $"{nameof(PosSaleViewModel)}.{nameof(PosSaleViewModel.InvoiceDiscountPrompt)} is unset, " +
                "so F5 could take no amount and no authorising PIN. The composition root owns it.");
        }
    }

    /// <summary>
    /// Holding an invoice names it, and finding it again needs a list. Either slot missing is a held
    /// invoice arriving with nothing to show it in.
    /// </summary>
    public static void RequireHoldAndRecallAreWired(PosSaleViewModel sale)
    {
        ArgumentNullException.ThrowIfNull(sale);
        if (sale.HoldLabelPrompt is null || sale.HeldInvoicePrompt is null)
        {
            throw new InvalidOperationException(
                $"{nameof(PosSaleViewModel)}.{nameof(PosSaleViewModel.HoldLabelPrompt)} and " +
                $".{nameof(PosSaleViewModel.HeldInvoicePrompt)} are a pair and both must be set: a parked " +
                "invoice with no list to recall it from is a lost invoice. The composition root owns them.");
        }
    }

    /// <summary>
    /// F9 with no prompt would refuse in silence, so no return could ever be taken back.
    /// </summary>
    public static void RequireTheSaleReturnIsWired(PosSaleViewModel sale)
    {
        ArgumentNullException.ThrowIfNull(sale);
        if (sale.SaleReturnPrompt is null)
        {
            throw new InvalidOperationException(
                $"{nameof(PosSaleViewModel)}.{nameof(PosSaleViewModel.SaleReturnPrompt)} is unset, so F9 " +
                "could open no returns screen and no customer could bring anything back. The composition " +
                "root owns it.");
        }
    }

    /// <summary>
    /// Ctrl+Shift+B would return in silence with this unset, so FEFO could never be overridden no matter
    /// who held the PIN.
    /// </summary>
    public static void RequireTheBatchPickerIsWired(PosSaleViewModel sale)
    {
        ArgumentNullException.ThrowIfNull(sale);
        if (sale.BatchOverridePrompt is null)
        {
            throw new InvalidOperationException(
                $"{nameof(PosSaleViewModel)}.{nameof(PosSaleViewModel.BatchOverridePrompt)} is unset, so " +
                "Ctrl+Shift+B would return in silence and FEFO could never be overridden. The composition " +
                "root owns it.");
        }
    }

    /// <summary>
    /// Each slot here needs a matching Require... check in StartAsync. A slot added here without a
    /// check is not guarded at start.
    /// </summary>
    private void Wire()
    {
        _sale.ShortagePrompt = ShowShortageAsync;
        _sale.PaymentPrompt = ShowPaymentAsync;
        _sale.OpenDrawerPrompt = OpenTheDrawerAsync;
        _sale.CustomerPrompt = ShowCustomerPickerAsync;
        _sale.ItemSearchPrompt = ShowItemSearchAsync;
        _sale.BatchOverridePrompt = ShowBatchPickerAsync;
        _sale.QuantityPrompt = ShowQuantityAsync;
        _sale.LineDiscountPrompt = ShowLineDiscountAsync;
        _sale.InvoiceDiscountPrompt = ShowInvoiceDiscountAsync;
        _sale.HoldLabelPrompt = ShowHoldLabelAsync;
        _sale.HeldInvoicePrompt = ShowHeldInvoicesAsync;
        _sale.SaleReturnPrompt = ShowSaleHistoryAsync;
    }

    private Task ShowSaleHistoryAsync()
    {
        // A fresh view model per F9 press, so one return's state never carries into the next. The
        // approval prompt is passed as a delegate so the PIN is asked only if the history screen
        // needs it.
        var model = new SaleHistoryViewModel(_history, _session, _permissions, _historyLogger)
        {
            ApprovalPrompt = () => _prompter.PromptAsync("تنفيذ مرتجع مبيعات يحتاج موافقة صيدلاني."),
        };
        return _dialogs.SaleHistoryAsync(model);
    }

    private Task<string?> ShowHoldLabelAsync() => _dialogs.HoldLabelAsync();

    private Task<Guid?> ShowItemSearchAsync(
        Func<string, Task<ItemSearchOutcome>> search) =>
        _dialogs.ItemSearchAsync(search, ReadShelvesAsync);

    /// <summary>
    /// Lets the cashier pick a batch of the line's own item against FEFO. Held behind a PIN, and the
    /// reason is recorded before the pick is returned.
    /// </summary>
    private async Task<Guid?> ShowBatchPickerAsync(PosBasketLine line)
    {
        ArgumentNullException.ThrowIfNull(line);
        // The user is read once and held, so the permission check, the override record and the
        // attribution all name the same person even if the session changes during the awaits.
        SignedInUser? actingUser = _session.User;
        if (actingUser is null)
        {
            return null;
        }

        // CorrectPriceOrStock gates the override. The dialog opens only after the grant, so the
        // batch list is never shown without approval.
        PermissionGrant grant = await _permissions.RequireAsync(
            actingUser, PosPermission.CorrectPriceOrStock,
            () => _prompter.PromptAsync("اختيار الدفعة يدويًا يحتاج موافقة صيدلاني."),
            CancellationToken.None).ConfigureAwait(true);
        if (!grant.Granted)
        {
            // A refusal may carry no message, as when the approver cancels. The status line is
            // then left as it was rather than blanked.
            if (grant.MessageAr.Length > 0)
            {
                _sale.StatusMessageAr = grant.MessageAr;
            }
            return null;
        }

        // Only batches of this line's own item are offered, so a pick can never pin another item's
        // batch.
        IReadOnlyList<CorrectableBatch> batches = await _batches
            .ReadCorrectableBatchesAsync(line.ItemId, CancellationToken.None)
            .ConfigureAwait(true);
        (Guid BatchId, string ReasonCode)? pick = await _dialogs
            .BatchPickerAsync(line.NameAr, batches, _calendar.BusinessDate())
            .ConfigureAwait(true);
        if (pick is null)
        {
            return null;
        }

        // Record first, choose second: if the reason does not record, the batch is not
        // pinned, the cashier is told, and the pick is spent.
        try
        {
            // The record is written before the batch id is returned. A returned id therefore
            // always has a reason row behind it, and a failed write returns null so nothing is
            // pinned.
            await _batchOverrides.RecordAsync(
                line.ItemId, pick.Value.BatchId, pick.Value.ReasonCode, actingUser.AppUserId,
                CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is let through the filter; any other failure is logged and shown to the
            // cashier instead of raised.
            _historyLogger.LogError(
                ex, "The FEFO override reason did not record; the batch was not pinned");
            _sale.StatusMessageAr = "تعذّر تسجيل سبب تجاوز الصرف، فلم تُثبَّت الدفعة.";
            return null;
        }

        return pick.Value.BatchId;
    }

    private Task<IReadOnlyList<string>> ReadShelvesAsync(Guid itemId) =>
        _batches.ReadShelvesAsync(itemId, CancellationToken.None);

    private async Task<ApprovedLineDiscount?> ShowLineDiscountAsync(PosBasketLine line)
    {
        SignedInUser? actingUser = _session.User;
        if (actingUser is null)
        {
            return null;
        }

        // Before the box, not after: the dialog shows the ceiling.
        int ceilingPercent = await ReadDiscountCeilingAsync().ConfigureAwait(true);

        // The gross is passed so the dialog can weigh the amount against the ceiling. The amount
        // comes back in minor units, and null means the cashier cancelled.
        long? amountMinor = await _dialogs
            .LineDiscountAsync(line, line.PreviewGrossMilli, ceilingPercent)
            .ConfigureAwait(true);
        if (amountMinor is null)
        {
            return null;
        }

        // Zero clears the line's discount: a cashier who typed the wrong figure needs a
        // way back, and no approval rides on it.
        if (amountMinor.Value == 0)
        {
            return new ApprovedLineDiscount(0, null);
        }

        // Approval is asked after the amount is known, so a cancelled box never prompts for a PIN.
        PermissionGrant grant = await _permissions.RequireAsync(
            actingUser, PosPermission.ApplyLineDiscount,
            () => _prompter.PromptAsync("خصم السطر يحتاج موافقة صيدلاني."),
            CancellationToken.None).ConfigureAwait(true);
        if (!grant.Granted)
        {
            if (grant.MessageAr.Length > 0)
            {
                _sale.StatusMessageAr = grant.MessageAr;
            }
            return null;
        }

        // A failed audit write is logged inside, not raised, so the approved discount is returned
        // either way.
        await RecordTheApprovalAsync(line, amountMinor.Value, ceilingPercent, actingUser, grant)
            .ConfigureAwait(true);

        // The approver may be null here, while the audit row falls back to the cashier. The two
        // can differ.
        return new ApprovedLineDiscount(amountMinor.Value, grant.ApprovedByAppUserId);
    }

    private async Task<int> ReadInvoiceDiscountCeilingAsync()
    {
        try
        {
            IReadOnlyDictionary<string, string> settingsMap = await _settings
                .ReadSettingsAsync(CancellationToken.None).ConfigureAwait(true);
            // The key differs from the line ceiling's key, so the two ceilings are configured
            // apart.
            return InvoiceDiscountPolicy.ParseCeilingPercent(
                settingsMap.GetValueOrDefault("sale.max_invoice_discount_percent"));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            this._historyLogger.LogWarning(ex,
                "discount.invoice_ceiling_unreadable: F5 opened with no ceiling. The warning is " +
                "skipped; the approver's PIN is unaffected and still gates the discount.");
            // Zero here means no ceiling to show, not a zero-percent limit. The grant still
            // decides.
            return 0;
        }
    }

    private async Task<int> ReadDiscountCeilingAsync()
    {
        try
        {
            IReadOnlyDictionary<string, string> settingsMap = await _settings.ReadSettingsAsync(CancellationToken.None)
                .ConfigureAwait(true);
            return LineDiscountPolicy.ParseCeilingPercent(
                settingsMap.GetValueOrDefault("sale.max_discount_percent"));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // An unreadable ceiling only loses the dialog's warning; the approver's PIN
            // still gates the discount.
            _historyLogger.LogWarning(ex,
                "discount.ceiling_unreadable: F4 opened with no ceiling. The warning is " +
                "skipped; the pharmacist's PIN is unaffected and still gates the discount.");
            return 0;
        }
    }

    private async Task RecordTheApprovalAsync(
        PosBasketLine line,
        long amountMinor,
        int ceilingPercent,
        SignedInUser actingUser,
        PermissionGrant grant)
    {
        // The approving PIN may belong to someone other than the cashier; when the grant names
        // nobody, the cashier is the approver.
        Guid approver = grant.ApprovedByAppUserId ?? actingUser.AppUserId;
        // Best-effort: the discount is already on the basket when this runs, so a failed
        // write is logged rather than raised.
        try
        {
            await _discountApprovals.RecordAsync(
                line.ItemId, amountMinor, line.PreviewGrossMilli, ceilingPercent,
                actingUser.AppUserId, approver, CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _historyLogger.LogError(
                ex,
                "discount.approval_unrecorded: a line discount of {Amount} was approved by {Approver} " +
                "and the audit row did not write. The discount stands — it is already on the basket — " +
                "and the approval is now unattributed.",
                amountMinor, approver);
        }
    }

    private Task<long?> ShowQuantityAsync(PosBasketLine line) =>
        _dialogs.QuantityAsync(line);

    private Task<Guid?> ShowHeldInvoicesAsync(IReadOnlyList<SaleDraftSummary> held)
    {
        // Drafts held by anyone other than the signed-in user are flagged, so the cashier
        // is told at the moment of choosing.
        Guid? actingUserId = _session.User?.AppUserId;
        // Sized to the input: one row per draft, in the order given.
        var rows = new List<HeldInvoiceRow>(held.Count);
        foreach (SaleDraftSummary draft in held)
        {
            // With no signed-in user every draft is flagged, since no ownership can be confirmed.
            rows.Add(new HeldInvoiceRow(draft, actingUserId is null || draft.AppUserId != actingUserId.Value));
        }
        return _dialogs.HeldInvoicesAsync(rows);
    }

    private async Task<ApprovedInvoiceDiscount?> ShowInvoiceDiscountAsync(long currentDiscountMinor)
    {
        SignedInUser? actingUser = _session.User;
        if (actingUser is null)
        {
            return null;
        }

        // The before-discount total: the current running total has the current discount
        // already out, so adding it back reconstructs it.
        long? entered = await _dialogs
            .InvoiceDiscountAsync(
                currentDiscountMinor, (_sale.TotalMinor ?? 0) + currentDiscountMinor,
                ceilingPercent: await ReadInvoiceDiscountCeilingAsync().ConfigureAwait(true))
            .ConfigureAwait(true);
        if (entered is null)
        {
            return null;
        }

        long amountMinor = entered.Value;

        // Zero clears the discount already on the invoice, and a cashier who typed the
        // wrong figure needs that. No approval rides on it.
        if (amountMinor == 0)
        {
            // Clearing to zero skips the PIN. Any other amount, even one smaller than the current
            // discount, needs approval.
            return new ApprovedInvoiceDiscount(0, null);
        }

        PermissionGrant grant = await _permissions.RequireAsync(
            actingUser, PosPermission.ApplyInvoiceDiscount,
            () => _prompter.PromptAsync("خصم الفاتورة يحتاج موافقة صيدلاني."),
            CancellationToken.None).ConfigureAwait(true);

        if (!grant.Granted)
        {
            if (grant.MessageAr.Length > 0)
            {
                _sale.StatusMessageAr = grant.MessageAr;
            }
            return null;
        }

        // Unlike the line discount, no audit row is written here.
        return new ApprovedInvoiceDiscount(amountMinor, grant.ApprovedByAppUserId);
    }

    private Task<CustomerPick> ShowCustomerPickerAsync(Guid? currentCustomerId)
    {
        // The current customer is handed in so the picker can show who is attached; the pick
        // result decides what changes.
        var model = new CustomerPickerViewModel(_customers) { CurrentCustomerId = currentCustomerId };
        return _dialogs.CustomerPickerAsync(model);
    }

    /// <summary>
    /// F11 opens the cash drawer with no sale. It goes through the same drawer service as the sale
    /// path, with an approval prompt for the opening.
    /// </summary>
    private Task<bool> OpenTheDrawerAsync()
    {
        SignedInUser? actingUser = _session.User;
        if (actingUser is null)
        {
            // With no user there is no one to attribute the opening to, so the drawer stays shut
            // and false is returned.
            return Task.FromResult(false);
        }

        // NoSale with no sale id or invoice number. The opening is tied to the shift's cash
        // session, and approval is left to the drawer service through the prompt.
        return _drawer.KickAsync(
            actingUser, DrawerOpenReason.NoSale, documentId: null,
            promptForApproval: () => _prompter.PromptAsync("فتح الدرج بلا بيع يحتاج موافقة صيدلاني."),
            cashSessionId: _session.CashSessionId,
            cancellationToken: CancellationToken.None);
    }

    /// <summary>
    /// Builds the shortage dialog's interior from the dry run's own output and dispatches to the
    /// dialog service.
    /// </summary>
    private async Task<IReadOnlyList<SaleShortageAdjustment>?> ShowShortageAsync(
        IReadOnlyList<DryRunLine> shortLines, IReadOnlyDictionary<Guid, Guid> nearestLiveBatchByItem)
    {
        SignedInUser? actingUser = _session.User;
        if (actingUser is null)
        {
            // No user, no approver to validate: return null rather than invent an identity.
            return null;
        }

        var viewModel = new ShortageDialogViewModel(shortLines, actingUser, _approvals, nearestLiveBatchByItem);
        // Adjustments are built only when the dialog was confirmed and the view model still allows
        // proceeding. Either failing returns null, which refuses the commit.
        return await _dialogs.ShortageAsync(
            viewModel,
            () => _prompter.PromptAsync("يحتاج توقيع فرق المخزون إلى موافقة صيدلاني."))
            .ConfigureAwait(true) && viewModel.CanProceed ? viewModel.BuildAdjustments() : null;
    }

    /// <summary>
    /// Asks the payment dialog with the dry run's own preview as its input. Declining returns null,
    /// so no commit proceeds and nothing is written.
    /// </summary>
    private async Task<IReadOnlyList<SaleDraftPayment>?> ShowPaymentAsync(DryRunTotals preview)
    {
        // The sale's customer seeds the dialog so a credit tender can see who is attached.
        var viewModel = new PaymentDialogViewModel(preview, _credit) { CustomerId = _sale.CustomerId };
        // CanConfirm is checked even after an OK, so a dialog closed in an incomplete state does
        // not commit.
        if (!await _dialogs.PaymentAsync(viewModel).ConfigureAwait(true) || !viewModel.CanConfirm)
        {
            return null;
        }

        // Credit attaches a customer, so the dialog's selection is copied back to the sale.
        _sale.CustomerId = viewModel.CustomerId;
        return viewModel.BuildTenders();
    }
}
