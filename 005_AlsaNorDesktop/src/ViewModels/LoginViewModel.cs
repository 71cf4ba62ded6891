using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlsaNor.Data.Identity;
using AlsaNor.Desktop.Session;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// Drives the sign-in screen: lists active users, collects a PIN via the on-screen numpad, verifies it through the
/// user directory, and hands the signed-in user to the shell.
/// </summary>
public sealed partial class LoginViewModel : ObservableObject
{
    /// <summary>The longest PIN the on-screen numpad will build.</summary>
    public const int MaxPinLength = 12;

    /// <summary>Shown when accounts exist but none is active with a PIN; first-run setup is unavailable once anyone
    /// exists.</summary>
    public const string NoUserCanSignInMessageAr =
        "لا يوجد مستخدم مفعّل له رقم سرّي على هذا الجهاز. راجع المالك.";

    private readonly IPosUserDirectory _users;
    private readonly PosSession _session;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    private SignedInUser? _selectedUser;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    private string _pin = string.Empty;

    /// <summary>Arabic text shown to the cashier.</summary>
    [ObservableProperty]
    private string _errorMessageAr = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    private bool _isBusy;

    public ObservableCollection<SignedInUser> Users { get; } = [];

    public LoginViewModel(IPosUserDirectory users, PosSession session)
    {
        ArgumentNullException.ThrowIfNull(users);
        ArgumentNullException.ThrowIfNull(session);
        _users = users;
        _session = session;
    }

    /// <summary>Raised once a user has signed in or unlocked the session.</summary>
    public event EventHandler<SignedInUser>? SignedIn;

    /// <summary>The shell listens for this to swap in the first-run account setup when no user accounts exist yet.</summary>
    public event EventHandler? FirstRunRequired;

    /// <summary>True when no user accounts exist yet (fresh install) so the shell shows account setup.</summary>
    public bool NeedsFirstRun
    {
        get => _needsFirstRun;
        private set => SetProperty(ref _needsFirstRun, value);
    }

    private bool _needsFirstRun;

    [RelayCommand]
    private async Task LoadUsersAsync()
    {
        IsBusy = true;
        try
        {
            Users.Clear();
            ErrorMessageAr = string.Empty;

            // When no account exists at all the user list is never read and the shell is asked to
            // run setup instead.
            var hasAny = await _users.AnyUserExistsAsync().ConfigureAwait(true);
            NeedsFirstRun = !hasAny;
            if (NeedsFirstRun)
            {
                FirstRunRequired?.Invoke(this, EventArgs.Empty);
                return;
            }

            var list = await _users.ListActiveWithPinAsync().ConfigureAwait(true);
            foreach (var user in list)
            {
                Users.Add(user);
            }

            // Accounts exist but none can sign in; first-run setup is not offered again in this
            // case.
            if (Users.Count == 0)
            {
                ErrorMessageAr = NoUserCanSignInMessageAr;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Also false while busy, so a second tap cannot start a parallel verification.
    /// </summary>
    private bool CanSignIn() => SelectedUser is not null && Pin.Length > 0 && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanSignIn))]
    private async Task SignInAsync()
    {
        var user = SelectedUser;
        // The command can run without its guard when invoked directly, so a missing user is
        // re-checked here.
        if (user is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var result = await _users.VerifyPinAsync(user.AppUserId, Pin).ConfigureAwait(true);
            // The PIN is cleared right after verification on every outcome, so a failed attempt
            // needs a fresh entry.
            Pin = string.Empty;

            // A success result without a user is treated as a failure and shows the result's own
            // message.
            if (result.Outcome != PinVerifyOutcome.Ok || result.User is null)
            {
                ErrorMessageAr = result.MessageAr;
                return;
            }

            ErrorMessageAr = string.Empty;
            // While the session is locked, signing in unlocks it rather than starting a new one.
            if (_session.IsLocked)
            {
                _session.Unlock(result.User);
            }
            else
            {
                _session.SignIn(result.User);
            }

            // Raised only after the session is updated, so listeners see it already signed in or
            // unlocked.
            SignedIn?.Invoke(this, result.User);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void AppendDigit(string? digit)
    {
        // Input past 12 characters is dropped silently; a multi-character digit string is appended
        // whole and can push the PIN past the limit.
        if (string.IsNullOrEmpty(digit) || Pin.Length >= MaxPinLength)
        {
            return;
        }

        Pin += digit;
    }

    [RelayCommand]
    private void Backspace()
    {
        if (Pin.Length > 0)
        {
            // Removes one character; with an empty PIN this does nothing.
            Pin = Pin[..^1];
        }
    }
}
