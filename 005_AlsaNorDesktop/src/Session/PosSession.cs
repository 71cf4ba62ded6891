using AlsaNor.Data.Identity;

namespace AlsaNor.Desktop.Session;

/// <summary>
/// This process's signed-in person — held in memory, never stored.
/// </summary>
/// <remarks>
/// <see cref="SignOut"/> clears the user and the cash session, so a till used briefly by a second operator
/// does not carry the first one's identity into the next sale.
/// </remarks>
public sealed class PosSession
{
    // Raised for ANY transition, so the chrome's cashier label stays live.
    public event EventHandler? Changed;

    // Raised when an unlock seats a different user than the one who was signed in.
    public event EventHandler<SignedInUser>? CashierSwapped;

    // Raised whenever the cash session id changes, a reset to null included.
    public event EventHandler? ShiftChanged;

    /// <summary>The signed-in person, or <c>null</c> when no one is signed in.</summary>
    public SignedInUser? User { get; private set; }

    private Guid? _cashSessionId;
    public Guid? CashSessionId
    {
        get => _cashSessionId;
        set
        {
            // Setting the same id again, null included, raises nothing, so ShiftChanged fires only
            // on a real change.
            if (_cashSessionId == value) return;

            _cashSessionId = value;

            ShiftChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>True while a user is signed in.</summary>
    public bool IsSignedIn => User is not null;

    /// <summary>
    /// True while the till is soft-locked. Only <see cref="Unlock"/>, <see cref="SignIn"/> or
    /// <see cref="SignOut"/> clear it.
    /// </summary>
    public bool IsLocked { get; private set; }

    /// <summary>
    /// Signs a user in and resets the session's own state: no cash session and no lock.
    /// </summary>
    public void SignIn(SignedInUser user)
    {
        ArgumentNullException.ThrowIfNull(user);

        // User is set before the reset below, so a ShiftChanged handler already sees the new
        // person.
        User = user;

        // Reset, never restored across a sign-in: which staff member is at the keyboard is held in memory only.
        CashSessionId = null;
        IsLocked = false;

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Signs the current user out, in MEMORY only, and clears the session's sale context.</summary>
    public void SignOut()
    {
        User = null;
        CashSessionId = null;
        IsLocked = false;

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Soft-locks the till until <see cref="Unlock"/> or <see cref="SignOut"/>. Does nothing when no one is
    /// signed in or the till is already locked.
    /// </summary>
    public void Lock()
    {
        // Locking with no one signed in would leave IsLocked set and block the next write with no
        // user to unlock it.
        if (User is null || IsLocked) return;

        IsLocked = true;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Unlocks the till for <paramref name="user"/>. The same person keeps the cash session; a different person
    /// starts without one, and <see cref="CashierSwapped"/> is raised.
    /// </summary>
    public void Unlock(SignedInUser user)
    {
        ArgumentNullException.ThrowIfNull(user);

        // With no one signed in, every unlock counts as a swap: the cash session is cleared and
        // CashierSwapped is raised.
        var isSameUser = User is not null && User.AppUserId == user.AppUserId;

        if (!isSameUser)
        {
            // A new person at this keyboard does not inherit the previous cash session.
            CashSessionId = null;
        }

        User = user;
        IsLocked = false;

        // Changed is raised before CashierSwapped, so handlers of the swap see the new user
        // already seated and unlocked.
        Changed?.Invoke(this, EventArgs.Empty);

        if (!isSameUser)
        {
            CashierSwapped?.Invoke(this, user);
        }
    }

    /// <summary>Who is attributed to a write this process makes right now.</summary>
    /// <exception cref="InvalidOperationException">No one is signed in, or the till is locked — the two readings of "nobody may write".</exception>
    public Guid RequireActingAppUserId()
    {
        // The lock is checked before the user, so a locked till refuses a write even though User
        // is still set.
        if (IsLocked)
            throw new InvalidOperationException("The till is locked; nobody is present to attribute a write to.");

        return User?.AppUserId
            ?? throw new InvalidOperationException(
                "No user is signed in; a write attributed to nobody is not permitted.");
    }
}
