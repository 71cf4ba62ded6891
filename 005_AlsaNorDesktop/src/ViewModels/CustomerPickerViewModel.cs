using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlsaNor.Core;
using AlsaNor.Data.Sales;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// What the pharmacist chose to ring the cart up under. <c>null
/// CustomerId</c> is the walk-in answer — not "none yet", a real one.
/// </summary>
/// <param name="CustomerId">The customer row, or null for a walk-in.</param>
public sealed record CustomerPick(Guid? CustomerId);

/// <summary>
/// Labels the bill with <see cref="CustomerListing"/>'s one signed number.
/// Positive is what the customer owes the counter; negative is a credit
/// they carry — and the two read nowhere near alike on a receipt.
/// </summary>
public static class CustomerBalanceText
{
    /// <summary>
    /// The balance as the receipt and the picker say it. Never a bare
    /// signed number: "-15 دينار" is not a position the pharmacist can
    /// read at a glance.
    /// </summary>
    /// <param name="balanceMinor">The balance in fils.</param>
    /// <returns>Arabic words for a debt, a credit, or zero.</returns>
    public static string For(long balanceMinor)
    {
        // The sign picks the wording: positive reads as debt, negative as a credit shown with its
        // magnitude so the words never carry a minus sign, and exactly zero reads as no debt.
        return balanceMinor switch
        {
            > 0 => $"دين {Dinars(balanceMinor)}",
            < 0 => $"رصيد لك عند الصيدليّة {Dinars(-balanceMinor)}",
            _ => "لا دين",
        };
    }

    /// <summary>One balance's working-dinar amount, markers and all.</summary>
    /// <param name="minor">Fils.</param>
    /// <returns>The working-dinar amount with its Arabic marker.</returns>
    private static string Dinars(long minor) =>
        Printing.Receipts.MoneyText.FormatWholeDinars(Money.FromMilli(minor))
        + " د.ع";
}

/// <summary>
/// One walk-in-name search result.
/// </summary>
/// <param name="Customer">The full projection from the data layer.</param>
public sealed record CustomerSearchHit(CustomerListing Customer)
{
    /// <summary>The customer id, unwrapped for the row's click target.</summary>
    /// <returns>The Guid the picker hands back as its own [<see cref="CustomerPick"/>].</returns>
    public Guid CustomerId => Customer.CustomerId;

    /// <summary>The name, for the hit button.</summary>
    public string NameAr => Customer.FullName;

    /// <summary>Code and phone on one line; just the code when there is no phone.</summary>
    public string SubtitleAr => Customer.Phone.Length > 0
        ? $"{Customer.CustomerCode} · {Customer.Phone}"
        : Customer.CustomerCode;

    /// <summary>Debt or credit, in Arabic words.</summary>
    public string BalanceAr => CustomerBalanceText.For(Customer.BalanceMinor);

    /// <summary>Marks an account that cannot buy on credit at all.</summary>
    public string CreditAr => Customer.IsCreditAllowed
        ? string.Empty
        : "لا يشتري بالأجل";
}

/// <summary>
/// The cash counter's customer pick.
/// </summary>
/// <remarks>
/// Searches by Arabic name or phone, which is what a pharmacist actually
/// types when a known buyer walks up.
/// When the name is not there yet, the pharmacist adds the account
/// right here and the sale is charged to it at once; when the buyer is
/// anonymous, Walk-in remains.
/// </remarks>
public sealed partial class CustomerPickerViewModel : ObservableObject
{
    /// <summary>The most rows one search offers.</summary>
    public const int SearchLimit = 20;
    /// <summary>
    /// Set once in the constructor and never null afterwards, so the commands use it without
    /// checking.
    /// </summary>
    private readonly IPosCustomerDirectory _directory;

    /// <summary>Creates one picker.</summary>
    /// <param name="directory">The local customer directory reader/writer.</param>
    public CustomerPickerViewModel(IPosCustomerDirectory directory)
    {
        ArgumentNullException.ThrowIfNull(directory);
        _directory = directory;
    }

    /// <summary>Closes the picker with its answer.</summary>
    public event EventHandler? Answered;

    /// <summary>
    /// The answer — the customer, or walk-in (defaults). Worth
    /// reading only once <see cref="Answered"/> has fired, because a
    /// closed picker still keeps whatever it chose last.
    /// </summary>
    public CustomerPick? Picked { get; private set; }

    /// <summary>
    /// Who this cart is already charged to, if anyone.
    /// </summary>
    public Guid? CurrentCustomerId { get; init; }

    /// <summary>The name or phone box.</summary>
    [ObservableProperty]
    public partial string SearchText { get; set; } = string.Empty;

    /// <summary>The search results bound to the UI.</summary>
    public ObservableCollection<CustomerSearchHit> Results { get; } = new();

    /// <summary>For binding/selecting one result.</summary>
    [ObservableProperty]
    public partial CustomerSearchHit? SelectedHit { get; set; }

    /// <summary>The Arabic error line; empty when there is none.</summary>
    [ObservableProperty]
    public partial string ErrorMessageAr { get; set; } = string.Empty;

    /// <summary>
    /// When true, the picker shows "new customer" form instead of search.
    /// </summary>
    [ObservableProperty]
    public partial bool IsAddingCustomer { get; set; }

    /// <summary>New customer's name (required if adding).</summary>
    [ObservableProperty]
    public partial string NewNameAr { get; set; } = string.Empty;

    /// <summary>New customer's phone (optional, free text).</summary>
    [ObservableProperty]
    public partial string NewPhone { get; set; } = string.Empty;

    /// <summary>
    /// When true, new customer is allowed to buy on credit.
    /// </summary>
    [ObservableProperty]
    public partial bool NewIsCreditAllowed { get; set; }

    /// <summary>New customer's credit limit text (e.g. "0" or "5000").</summary>
    [ObservableProperty]
    public partial string NewCreditLimitText { get; set; } = string.Empty;

    /// <summary>Sends the search query to the directory.</summary>
    [RelayCommand]
    private async Task SearchAsync()
    {
        ErrorMessageAr = string.Empty;
        // Old hits are cleared before the query, so a failed search leaves an empty list rather
        // than stale rows.
        Results.Clear();
        try
        {
            // ConfigureAwait(true) resumes on the UI context, which the Results collection and the
            // bound error text need after the await.
            var rows = await _directory
                .SearchAsync(SearchText, SearchLimit)
                .ConfigureAwait(true);
            foreach (var c in rows)
                Results.Add(new CustomerSearchHit(c));
        }
        catch (Exception exc) when (exc is not OperationCanceledException)
        {
            // Cancellation is let through; any other failure becomes one Arabic line and the
            // picker stays usable.
            ErrorMessageAr = "تعذّر البحث عن الزبائن.";
            return;
        }
        // Only a non-blank query earns the "add a new customer" hint; an empty box that finds
        // nothing just stays quiet. A failed search returned above, so this never overwrites the
        // failure message.
        if (Results.Count == 0 && SearchText.Trim().Length > 0)
        {
            ErrorMessageAr =
                "لا يوجد زبون بهذا الاسم أو الرقم." +
                " اضغط [زبون جديد] لإضافته.";
        }
    }

    /// <summary>
    /// The [اختيار] button — answers with the chosen name; with nothing
    /// chosen it asks the pharmacist to pick one from the list.
    /// </summary>
    [RelayCommand]
    private void Choose()
    {
        // With no row selected there is no answer; the dialog stays open and asks for a choice.
        if (SelectedHit is not { } hit)
        {
            ErrorMessageAr = "اختر زبونًا من القائمة.";
            return;
        }

        // The pick carries a non-null id here, which keeps it apart from the walk-in answer.
        Answer(new CustomerPick(hit.CustomerId));
    }

    /// <summary>
    /// Explicit walk-in: anonymous buyer, no ledger account.
    /// </summary>
    [RelayCommand]
    private void ChooseNoCustomer() => Answer(new CustomerPick(null));

    [RelayCommand]
    private void StartAddingCustomer()
    {
        ErrorMessageAr = string.Empty;
        // Opening the form clears any search error, such as the not-found hint that pointed here.
        IsAddingCustomer = true;
        // Handy little prefill — the name they were searching for is the
        // name they're about to save.
        if (NewNameAr.Length == 0)
            NewNameAr = SearchText.Trim();
    }

    [RelayCommand]
    private void CancelAddingCustomer()
    {
        // The form's entries are kept on cancel, so reopening it shows what was typed before.
        IsAddingCustomer = false;
        ErrorMessageAr = string.Empty;
    }

    /// <summary>
    /// Once <see cref="AlsaNor.Core.NewCustomerEntry"/> validation
    /// passes, creates the account through the directory and answers
    /// with it at once so the picked customer closes the dialog.
    /// Any failure keeps the dialog open with a single
    /// plain message and never crashes the counter.
    /// </summary>
    [RelayCommand]
    private async Task CreateCustomerAsync()
    {
        ErrorMessageAr = string.Empty;
        // Validation runs before any write; on failure the form stays open with the validator's
        // own message and nothing is created.
        if (!NewCustomerEntry.TryValidate(
                NewNameAr, NewIsCreditAllowed, NewCreditLimitText,
                out var limit, out var error))
        {
            ErrorMessageAr = error;
            return;
        }
        Guid id;
        try
        {
            // Name and phone are trimmed before saving, so stray spaces from the search box or the
            // form never reach the stored account.
            id = await _directory
                .CreateAsync(NewNameAr.Trim(), NewPhone.Trim(),
                    NewIsCreditAllowed, limit)
                .ConfigureAwait(true);
        }
        catch (Exception exc) when (exc is not OperationCanceledException)
        {
            // The form stays open with its entries intact, so the pharmacist can retry without
            // retyping.
            ErrorMessageAr = "تعذّر إضافة الزبون.";
            return;
        }

        // The new account is answered at once, so the sale is charged to it without a second
        // search.
        Answer(new CustomerPick(id));
    }

    /// <summary>
    /// Closes the dialog with this as the answer (walk-in or a
    /// brand-new customer alike).
    /// </summary>
    /// <param name="pick">The customer the sale is charged to.</param>
    private void Answer(CustomerPick pick)
    {
        // Picked is set before the event fires, so a handler reading it sees this answer.
        Picked = pick;
        Answered?.Invoke(this, EventArgs.Empty);
    }
}
