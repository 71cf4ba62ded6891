using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Core;
using AlsaNor.Core.Security;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Reports;
using AlsaNor.Data.Sales;
using AlsaNor.Desktop.Security;
using AlsaNor.Desktop.Session;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The customer file: the shopkeeper searches, opens a customer's file and sees what the customer has spent, what the
/// customer owes, whether the customer may buy on credit and at which price class, and the customer's recent purchases.
/// From here they register a customer, and, with the owner's permission, switch the customer between retail and wholesale
/// prices and record the customer's allergy note.
/// </summary>
public sealed partial class CustomerFileViewModel : ObservableObject
{
    /// <summary>How many of the customer's most recent purchases are listed newest-first.</summary>
    public const int HistoryLimit = 50;

    /// <summary>Shown before the shopkeeper has typed anything.</summary>
    public const string SearchInvitationAr = "ابحث بالاسم أو الهاتف أو الرمز لفتح ملف أيّ زبون.";

    /// <summary>Shown when the search turns up nothing.</summary>
    public const string NoMatchAr = "لا زبون بهذا الاسم أو الرقم.";

    /// <summary>How many matching customers the search list shows at once.</summary>
    public const int SearchLimit = 20;

    private readonly ICustomerFileGateway _gateway;
    private readonly PermissionChecker _permissions;
    private readonly PosSession _session;
    private readonly ILogger<CustomerFileViewModel> _logger;

    /// <inheritdoc />
    public CustomerFileViewModel(ICustomerFileGateway gateway, PermissionChecker permissions, PosSession session,
        ILogger<CustomerFileViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(logger);
        _gateway = gateway;
        _permissions = permissions;
        _session = session;
        _logger = logger;
    }

    /// <summary>The customer whose file is open, or <c>null</c> while only the search list is on offer.</summary>
    [ObservableProperty] public partial Guid? CustomerId { get; set; }

    /// <summary>Whether a read or a change is under way.</summary>
    [ObservableProperty] public partial bool IsBusy { get; set; }

    /// <summary>The open customer's Arabic name.</summary>
    [ObservableProperty] public partial string NameAr { get; set; } = string.Empty;

    /// <summary>The customer code, with the mobile number when there is one.</summary>
    [ObservableProperty] public partial string SubtitleAr { get; set; } = string.Empty;

    /// <summary>What the customer has spent in all, in whole dinars with the currency sign.</summary>
    [ObservableProperty] public partial string LifetimeValueAr { get; set; } = "—";

    /// <summary>The customer's trustworthiness class, in Arabic.</summary>
    [ObservableProperty] public partial string CategoryAr { get; set; } = string.Empty;

    /// <summary>How much the customer owes, in Arabic.</summary>
    [ObservableProperty] public partial string DebtAr { get; set; } = string.Empty;

    /// <summary>Whether the customer may buy on credit, in Arabic.</summary>
    [ObservableProperty] public partial string CreditAr { get; set; } = string.Empty;

    /// <summary>The span of the customer's purchase history, in Arabic.</summary>
    [ObservableProperty] public partial string PurchaseSpanAr { get; set; } = string.Empty;

    /// <summary>Whichever Arabic sentence is showing — an invitation, the result of a change, or a refusal.</summary>
    [ObservableProperty] public partial string StatusMessageAr { get; set; } = string.Empty;

    /// <summary>Whether the open customer buys at wholesale prices.</summary>
    [ObservableProperty] public partial bool IsWholesale { get; set; }

    /// <summary>The open customer's price class, in Arabic.</summary>
    [ObservableProperty] public partial string PricingAr { get; set; } = string.Empty;

    /// <summary>Whether the signed-in user may switch the customer's price class.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SetWholesaleCommand))]
    public partial bool CanChangePricing { get; set; }

    /// <summary>The allergy note as it stands in the box.</summary>
    [ObservableProperty] public partial string AllergiesDraftAr { get; set; } = string.Empty;

    /// <summary>Whether the signed-in user may change the customer's allergy note.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveAllergiesCommand))]
    [NotifyPropertyChangedFor(nameof(AllergiesAreReadOnly))]
    public partial bool CanEditAllergies { get; set; }

    /// <summary>Recent purchases, newest first. Replaced each time a file is opened.</summary>
    public ObservableCollection<CustomerPurchaseItem> Purchases { get; } = [];

    /// <summary>The rows matching the current search text.</summary>
    public ObservableCollection<CustomerSearchHit> Results { get; } = [];

    /// <summary>The shopkeeper's search text.</summary>
    [ObservableProperty] public partial string SearchText { get; set; } = string.Empty;

    /// <summary>The Arabic sentence under the search box — the invitation, or what the search turned up.</summary>
    [ObservableProperty] public partial string SearchHintAr { get; set; } = SearchInvitationAr;

    /// <summary>Whether the last search found at least one customer.</summary>
    [ObservableProperty] public partial bool HasResults { get; set; }

    /// <summary>The hit the shopkeeper has highlighted; raising the file is what acts on it.</summary>
    [ObservableProperty] public partial CustomerSearchHit? SelectedHit { get; set; }

    /// <summary>
    /// Whether the register form is showing instead of the file. At most one of the two panes is on display: a shopkeeper
    /// adding a customer has no file open, and one registering a customer is not standing on someone else's read-back.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsShowingFile))]
    public partial bool IsAddingCustomer { get; set; }

    /// <summary>The register form's name box — seeded from the search text, because that is almost always the name.</summary>
    [ObservableProperty] public partial string NewNameAr { get; set; } = string.Empty;

    /// <summary>The register form's mobile-number box.</summary>
    [ObservableProperty] public partial string NewPhone { get; set; } = string.Empty;

    /// <summary>Whether the customer being registered may buy on credit.</summary>
    [ObservableProperty] public partial bool NewIsCreditAllowed { get; set; }

    /// <summary>The register form's credit-limit box.</summary>
    [ObservableProperty] public partial string NewCreditLimitText { get; set; } = string.Empty;

    /// <summary>Whether the allergy note box is read-only for the signed-in user.</summary>
    public bool AllergiesAreReadOnly => !CanEditAllergies;

    /// <summary>Whether the customer file is showing rather than the register form.</summary>
    public bool IsShowingFile => !IsAddingCustomer;

    /// <summary>Searches the customer file for what the shopkeeper has typed, up to <see cref="SearchLimit"/> matches.</summary>
    [RelayCommand]
    public async Task SearchAsync(CancellationToken cancellationToken = default)
    {
        StatusMessageAr = string.Empty;
        SelectedHit = null;
        Results.Clear();
        var query = SearchText.Trim();
        // An empty or all-space search sends nothing to the gateway and puts the invitation back.
        if (query.Length == 0)
        {
            HasResults = false;
            SearchHintAr = SearchInvitationAr;
            return;
        }

        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, which the bound
            // Results collection and properties need.
            var hits = await _gateway.SearchAsync(query, SearchLimit, cancellationToken).ConfigureAwait(true);
            foreach (var hit in hits)
            {
                // Results was cleared before the await, so a failed search leaves an empty list
                // rather than the previous matches.
                Results.Add(new CustomerSearchHit(hit));
            }

            HasResults = Results.Count > 0;
            // The hint is emptied when there are matches so it does not sit under the list.
            SearchHintAr = HasResults ? string.Empty : NoMatchAr;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "Searching the customer file failed.");
            StatusMessageAr = "تعذّر البحث في ملفّات الزبائن.";
        }
    }

    /// <summary>Opens the file of the highlighted hit, when there is one.</summary>
    [RelayCommand]
    public Task OpenHitAsync(CustomerSearchHit? hit, CancellationToken cancellationToken = default) =>
        hit is null ? Task.CompletedTask : LoadAsync(hit.CustomerId, cancellationToken);

    /// <summary>Puts the register form on screen, leaving whatever file was open where it was.</summary>
    [RelayCommand]
    public void StartAddingCustomer()
    {
        StatusMessageAr = string.Empty;
        IsAddingCustomer = true;
        // The name box is seeded only while empty, so reopening the form keeps a name the
        // shopkeeper already typed.
        if (NewNameAr.Length == 0)
        {
            NewNameAr = SearchText.Trim();
        }
    }

    /// <summary>Dismisses the register form and clears its boxes.</summary>
    [RelayCommand]
    public void CancelAddingCustomer()
    {
        IsAddingCustomer = false;
        StatusMessageAr = string.Empty;
        NewNameAr = string.Empty;
        NewPhone = string.Empty;
        NewIsCreditAllowed = false;
        NewCreditLimitText = string.Empty;
    }

    /// <summary>Registers the customer being typed into the form and opens the file just made.</summary>
    [RelayCommand]
    public async Task CreateCustomerAsync(CancellationToken cancellationToken = default)
    {
        StatusMessageAr = string.Empty;
        // Validation happens before the gateway is called; on refusal the form stays open with
        // what was typed. A credit limit parsed here is passed on in minor units.
        if (!NewCustomerEntry.TryValidate(NewNameAr, NewIsCreditAllowed, NewCreditLimitText, out var creditLimitMinor,
                out var refusalAr))
        {
            StatusMessageAr = refusalAr;
            return;
        }

        Guid customerId;
        try
        {
            customerId = await _gateway
                .CreateAsync(NewNameAr.Trim(), NewPhone.Trim(), NewIsCreditAllowed, creditLimitMinor, cancellationToken)
                .ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "The customer could not be registered.");
            StatusMessageAr = "تعذّر تسجيل الزبون.";
            return;
        }

        // CancelAddingCustomer also empties the status line, which is why any refusal message is
        // gone by the time the new file opens.
        CancelAddingCustomer();
        Results.Clear();
        HasResults = false;
        // The old search text and hits are cleared so the list does not show matches for a name
        // typed before the customer existed.
        SearchText = string.Empty;
        SearchHintAr = SearchInvitationAr;
        await LoadAsync(customerId, cancellationToken).ConfigureAwait(true);
        // LoadAsync leaves a sentence only when the new file could not be read, and that sentence
        // is kept instead of claiming success.
        if (StatusMessageAr.Length == 0)
        {
            StatusMessageAr = "سُجِّل الزبون. رمزُه في السطر أعلاه.";
        }
    }

    /// <summary>Opens the file for the given customer, replacing both the header and the purchase history.</summary>
    [RelayCommand]
    public async Task LoadAsync(Guid customerId, CancellationToken cancellationToken = default)
    {
        // IsBusy is set before the first await and reset in the finally block, so it drops back
        // even when the read fails or is cancelled.
        IsBusy = true;
        StatusMessageAr = string.Empty;
        try
        {
            var file = await _gateway.ReadAsync(customerId, cancellationToken).ConfigureAwait(true);
            // A missing customer empties every field, so the screen never shows the previous
            // customer's details under a failed lookup.
            if (file is null)
            {
                Clear();
                StatusMessageAr = "لا يوجد زبون بهذا الرقم.";
                return;
            }

            CustomerId = file.CustomerId;
            NameAr = file.FullName;
            SubtitleAr = file.Phone.Length > 0 ? file.CustomerCode + " · " + file.Phone : file.CustomerCode;
            LifetimeValueAr = MoneyText.FormatWholeDinars(Money.FromMilli(file.LifetimeValueMilli)) + " د.ع";
            CategoryAr = CustomerCategories.LabelAr(file.Category);
            DebtAr = CustomerBalanceText.For(file.BalanceMinor);
            CreditAr = file.IsCreditAllowed
                ? string.Empty
                : "لا يشتري بالأجل";
            IsWholesale = file.IsWholesale;
            PricingAr = file.IsWholesale ? "يشتري بسعر الجملة" : "يشتري بسعر المفرد";
            // Permissions are checked per file open; with nobody signed in both come back false
            // and the matching commands stay disabled.
            CanChangePricing = await MayChangePricingAsync(cancellationToken).ConfigureAwait(true);
            AllergiesDraftAr = file.AllergiesNote;
            CanEditAllergies = await MayEditAllergiesAsync(cancellationToken).ConfigureAwait(true);
            // Zero purchases gets its own sentence so no empty dates are printed. The invariant
            // culture keeps the count and dates formatted the same whatever the machine's culture.
            PurchaseSpanAr = file.PurchaseCount == 0
                ? "لا مشتريات بعد"
                : string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0} فاتورة · من {1} إلى {2}",
                    file.PurchaseCount, file.FirstPurchaseDate, file.LastPurchaseDate);

            // The history is read after the header; if this second read fails, the catch clears
            // the header too, so a file is never shown with a stale purchase list.
            var purchases = await _gateway.ReadPurchasesAsync(customerId, HistoryLimit, cancellationToken).ConfigureAwait(true);
            Purchases.Clear();
            foreach (var purchase in purchases)
            {
                Purchases.Add(new CustomerPurchaseItem(purchase));
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "The customer file could not be read");
            Clear();
            StatusMessageAr = "تعذّرت قراءة ملف الزبون.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Saves the allergy note in the box to the open customer's file, on the owner's permission.</summary>
    [RelayCommand(CanExecute = nameof(CanEditAllergies))]
    public async Task SaveAllergiesAsync(CancellationToken cancellationToken = default)
    {
        if (CustomerId is not { } customerId)
        {
            StatusMessageAr = "افتح ملف زبون أولًا.";
            return;
        }

        // The session's user is read again here rather than trusted from the earlier check, so the
        // change is attributed to whoever is signed in at the moment of saving; with nobody signed
        // in this throws instead of writing an unattributed change.
        var actingUser = _session.User ?? throw new InvalidOperationException(
            "No user is signed in; a change to a customer's allergy note attributed to nobody is not permitted.");
        // The permission is asked afresh even though the command only runs when CanEditAllergies
        // is true, because that flag was worked out when the file was opened and the signed-in
        // user may have changed since. NoPinPad offers no PIN prompt, so a user without the
        // permission is refused outright.
        var decision = await _permissions
            .RequireAsync(actingUser, PosPermission.EditCustomerAllergies, NoPinPad, cancellationToken)
            .ConfigureAwait(true);
        if (!decision.Granted)
        {
            // Turning the flag off also disables the save command and makes the box read-only, so
            // the refused user is not invited to try again.
            CanEditAllergies = false;
            StatusMessageAr = "تسجيل حساسيّة الزبون يحتاج صلاحية المالك.";
            return;
        }

        var note = AllergiesDraftAr.Trim();
        // The limit is counted on the trimmed note, so leading and trailing spaces never push a
        // note over 300 characters; an empty note passes and clears the stored one.
        if (note.Length > 300)
        {
            StatusMessageAr = $"ملاحظة الحساسيّة أطول من {300} حرفًا. اختصرها.";
            return;
        }

        IsBusy = true;
        try
        {
            await _gateway.SetAllergiesNoteAsync(customerId, note, actingUser.AppUserId, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "The customer's allergy note could not be changed");
            StatusMessageAr = "تعذّر حفظ حساسيّة الزبون.";
            return;
        }
        finally
        {
            IsBusy = false;
        }

        // The file is read back after the save so the box shows what the gateway kept rather than
        // what was typed. LoadAsync empties the status line, so the success sentence is set only
        // after it returns.
        await LoadAsync(customerId, cancellationToken).ConfigureAwait(true);
        // This overwrites whatever LoadAsync left, including its failure sentence if the read-back
        // failed.
        StatusMessageAr = note.Length == 0
            ? "مُسحت ملاحظة الحساسيّة من ملف الزبون."
            : "حُفِظت الحساسيّة — تظهر على شاشة البيع عند اختيار هذا الزبون.";
    }

    /// <summary>Switches the open customer between wholesale and retail prices, on the owner's permission.</summary>
    [RelayCommand(CanExecute = nameof(CanChangePricing))]
    public async Task SetWholesaleAsync(bool isWholesale, CancellationToken cancellationToken = default)
    {
        if (CustomerId is not { } customerId)
        {
            StatusMessageAr = "افتح ملف زبون أولًا.";
            return;
        }

        var actingUser = _session.User ?? throw new InvalidOperationException(
            "No user is signed in; a pricing change attributed to nobody is not permitted.");
        // Asked afresh for the same reason as the allergy save: CanChangePricing dates from the
        // last file open, not from this click. It is decided on the signed-in user's own role: this
        // screen has no PIN pad, and the matrix would otherwise ask one even of the owner.
        var decision = await _permissions
            .RequireAsync(actingUser, PosPermission.ChangeCustomerPricing, requireApprovalPin: false, NoPinPad, cancellationToken)
            .ConfigureAwait(true);
        if (!decision.Granted)
        {
            CanChangePricing = false;
            StatusMessageAr = "تغيير فئة سعر الزبون يحتاج صلاحية المالك.";
            return;
        }

        IsBusy = true;
        try
        {
            await _gateway.SetWholesaleAsync(customerId, isWholesale, actingUser.AppUserId, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "The customer's pricing class could not be changed");
            StatusMessageAr = "تعذّر تغيير فئة سعر الزبون.";
            return;
        }
        finally
        {
            IsBusy = false;
        }

        // Read back so the price class and its sentence come from the stored file; the success
        // sentence follows because LoadAsync empties the status line.
        await LoadAsync(customerId, cancellationToken).ConfigureAwait(true);
        StatusMessageAr = isWholesale
            ? "صار زبون جملة — كل بيعة بعدها بسعر الجملة."
            : "رجع زبون مفرد — كل بيعة بعدها بسعر المفرد.";
    }

    private async Task<bool> MayEditAllergiesAsync(CancellationToken cancellationToken)
    {
        var user = _session.User;
        if (user is null)
        {
            return false;
        }

        var decision = await _permissions
            .RequireAsync(user, PosPermission.EditCustomerAllergies, NoPinPad, cancellationToken)
            .ConfigureAwait(true);
        return decision.Granted;
    }

    private async Task<bool> MayChangePricingAsync(CancellationToken cancellationToken)
    {
        var user = _session.User;
        if (user is null)
        {
            return false;
        }

        var decision = await _permissions
            .RequireAsync(user, PosPermission.ChangeCustomerPricing, requireApprovalPin: false, NoPinPad, cancellationToken)
            .ConfigureAwait(true);
        return decision.Granted;
    }

    /// <summary>
    /// Returning null means no PIN is collected, so a permission that needs an approver's PIN
    /// cannot be granted from this screen.
    /// </summary>
    private static Task<(Guid, string)?> NoPinPad() => Task.FromResult<(Guid, string)?>(null);

    /// <summary>
    /// Resets every field to its starting value, including the permission flags, so no command
    /// stays enabled once no file is open.
    /// </summary>
    private void Clear()
    {
        CustomerId = null;
        NameAr = string.Empty;
        SubtitleAr = string.Empty;
        LifetimeValueAr = "—";
        CategoryAr = string.Empty;
        DebtAr = string.Empty;
        CreditAr = string.Empty;
        PurchaseSpanAr = string.Empty;
        IsWholesale = false;
        PricingAr = string.Empty;
        CanChangePricing = false;
        AllergiesDraftAr = string.Empty;
        CanEditAllergies = false;
        Purchases.Clear();
    }
}
