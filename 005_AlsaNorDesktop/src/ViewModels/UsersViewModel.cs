/*
 * Backs an account-management page. LoadAsync fetches every account from the gateway and rebuilds
 * Users as UserRow values. The create, toggle-active, change-role and reset-PIN commands check the
 * form input locally, then pass a write delegate to RunAsync. RunAsync supplies the acting account
 * id from the session, reloads the list after a successful write, and turns each known backend
 * exception into an Arabic message in ErrorMessageAr. IsBusy, MessageAr and ErrorMessageAr are
 * shared by every operation.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Security;
using AlsaNor.Data.Identity;
using AlsaNor.Desktop.Session;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The account <em>list</em> shows username / name / role / active — never a PIN, a
/// PIN hash, or a session token; <see cref="UserRow"/> carries exactly what a card is allowed to
/// show. Every mutation is sent to the backend against an <em>acting</em> account the page
/// gets from <see cref="PosSession"/>, and the backend decides whether that account may make it —
/// no client flag is authoritative.
/// </summary>
public sealed partial class UsersViewModel : ObservableObject
{
    private readonly IUsersGateway _users;
    private readonly PosSession _session;
    private readonly ILogger<UsersViewModel> _logger;

    public UsersViewModel(IUsersGateway users, PosSession session, ILogger<UsersViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(users);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(logger);
        _users = users;
        _session = session;
        _logger = logger;
    }

    /// <summary>
    /// LoadAsync rebuilds this collection from scratch, and rows are never patched in place, so a
    /// row's role or activation changes on screen only through the reload that RunAsync runs after
    /// a write.
    /// </summary>
    public ObservableCollection<UserRow> Users { get; } = new();

    /// <summary>Every role, for the add-account form and the role editor — typed, never parsed.</summary>
    public IReadOnlyList<CodeChoice<PosRole>> Roles { get; } = CodeChoice.From<PosRole>([PosRole.Owner, PosRole.Pharmacist, PosRole.Cashier], PosRoleLabels.LabelAr);

    /// <summary>
    /// Each command reads this once into a local before writing, so its delegate and message use
    /// that snapshot even though the reload replaces every row.
    /// </summary>
    [ObservableProperty] public partial UserRow? Selected { get; set; }

    // New-account form.
    [ObservableProperty] public partial string NewUsername { get; set; } = string.Empty;
    [ObservableProperty] public partial string NewDisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Shared by the add form and ChangeRoleAsync, where it is the target role; only a successful
    /// create resets it to Cashier.
    /// </summary>
    [ObservableProperty] public partial PosRole NewRole { get; set; } = PosRole.Cashier;
    /// <summary>
    /// Shared by create and PIN reset; each clears it only when its write succeeds.
    /// </summary>
    [ObservableProperty] public partial string NewPin { get; set; } = string.Empty;

    [ObservableProperty] public partial string MessageAr { get; set; } = string.Empty;
    [ObservableProperty] public partial string ErrorMessageAr { get; set; } = string.Empty;
    [ObservableProperty] public partial bool IsBusy { get; set; }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        IsBusy = true;
        ErrorMessageAr = string.Empty;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, which keeps the
            // ObservableCollection updates on the thread the view is bound from.
            var accounts = await _users.ListAllAsync(cancellationToken).ConfigureAwait(true);
            // The clear happens only after the fetch returns, so a failed fetch leaves the
            // previous rows showing.
            Users.Clear();
            foreach (var account in accounts)
            {
                Users.Add(new UserRow(account.Id, account.Username, account.DisplayNameAr, account.Role, account.IsActive));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught here and reaches the caller; any other failure is logged
            // and shown in place of the list.
            _logger.LogError(ex, "users.list_failed: the account list did not load.");
            ErrorMessageAr = "تعذّرت قراءة قائمة المستخدمين.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CreateAsync()
    {
        MessageAr = string.Empty;
        ErrorMessageAr = string.Empty;
        if (string.IsNullOrWhiteSpace(NewUsername) || string.IsNullOrWhiteSpace(NewDisplayName))
        {
            ErrorMessageAr = "اسم الدخول والاسم المعروض مطلوبان.";
            return;
        }

        // Needs at least four ASCII digits. For example, "123" fails the length check, "12a4"
        // fails the digit check, and "0000" passes; non-ASCII digits are also rejected.
        if (NewPin.Length < 4 || !NewPin.All(char.IsAsciiDigit))
        {
            ErrorMessageAr = "الرمز السرّي أرقامٌ فقط، وأربعة على الأقل.";
            return;
        }

        await RunAsync(async actor =>
        {
            // Passing a default token means the page cannot cancel the write once it starts.
            await _users.CreateAsync(NewUsername, NewDisplayName, NewRole, NewPin, actor, cancellationToken: default).ConfigureAwait(true);
            MessageAr = $"أُنشئ الحساب «{NewDisplayName}».";
            NewUsername = string.Empty;
            NewDisplayName = string.Empty;
            NewPin = string.Empty;
            NewRole = PosRole.Cashier;
        }).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ToggleActiveAsync()
    {
        var row = Selected;
        if (row is null)
        {
            ErrorMessageAr = "اختر حسابًا أوّلًا.";
            return;
        }

        await RunAsync(async actor =>
        {
            // Sends the row's current role and the opposite of its activation. The message then
            // reads the pre-write IsActive, so an account that was active gets the deactivation
            // text.
            await _users.SetRoleAndActivationAsync(row.Id, row.Role, !row.IsActive, actor, cancellationToken: default).ConfigureAwait(true);
            MessageAr = row.IsActive
                ? $"أُوقف الحساب «{row.DisplayNameAr}» — والسجلّ باقٍ."
                : $"أُعيد تفعيل «{row.DisplayNameAr}».";
        }).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ChangeRoleAsync()
    {
        var row = Selected;
        if (row is null)
        {
            ErrorMessageAr = "اختر حسابًا أوّلًا.";
            return;
        }

        await RunAsync(async actor =>
        {
            // Keeps the row's current activation and applies the role chosen in NewRole.
            await _users.SetRoleAndActivationAsync(row.Id, NewRole, row.IsActive, actor, cancellationToken: default).ConfigureAwait(true);
            MessageAr = $"صار «{row.DisplayNameAr}» {PosRoleLabels.LabelAr(NewRole)}.";
        }).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ResetPinAsync()
    {
        var row = Selected;
        if (row is null)
        {
            ErrorMessageAr = "اختر حسابًا أوّلًا.";
            return;
        }

        if (NewPin.Length < 4 || !NewPin.All(char.IsAsciiDigit))
        {
            ErrorMessageAr = "الرمز السرّي أرقامٌ فقط، وأربعة على الأقل.";
            return;
        }

        await RunAsync(async actor =>
        {
            await _users.SetPinAsync(row.Id, NewPin, actor, cancellationToken: default).ConfigureAwait(true);
            NewPin = string.Empty;
            MessageAr = $"ضُبط رمزٌ جديد لـ«{row.DisplayNameAr}».";
        }).ConfigureAwait(true);
    }

    private async Task RunAsync(Func<Guid, Task> write)
    {
        // With no signed-in user, nothing is sent and IsBusy is left unchanged.
        if (_session.User is null)
        {
            ErrorMessageAr = "لا يوجد مستخدم مسجَّل الدخول.";
            return;
        }

        IsBusy = true;
        try
        {
            // The reload runs only after the write succeeds. LoadAsync clears ErrorMessageAr but
            // not MessageAr, so the success text set inside the delegate stays visible.
            await write(_session.RequireActingAppUserId()).ConfigureAwait(true);
            await LoadAsync().ConfigureAwait(true);
        }
        catch (UnauthorizedAccessException)
        {
            ErrorMessageAr = "إدارة المستخدمين للمالك وحده.";
        }
        catch (DuplicateUsernameException ex)
        {
            ErrorMessageAr = $"اسم الدخول «{ex.Username}» مستعمَل.";
        }
        catch (LastOwnerException)
        {
            ErrorMessageAr = "هذا آخر مالكٍ فعّال. لو أُوقف أو نُزّل لما استطاع أحدٌ إنشاء مالكٍ غيره.";
        }
        catch (UnknownAppUserException)
        {
            ErrorMessageAr = "الحساب لم يعد موجودًا. أُعيد تحميل القائمة.";
            // Reloads the list so the row for the missing account disappears.
            await LoadAsync().ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "users.write_failed: an account write did not complete.");
            ErrorMessageAr = "تعذّر تنفيذ العمليّة.";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
