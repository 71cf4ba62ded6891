namespace AlsaNor.Data.Identity;

/// <summary>
/// <see cref="FirstRunProvisioner"/> ran on an install that already
/// has a user — the check it makes inside the write gate, where it
/// still counts.
/// </summary>
public sealed class FirstRunAlreadyCompletedException : InvalidOperationException
{
    /// <summary>
    /// Derives from InvalidOperationException, so a catch for that type also takes this one.
    /// </summary>
    public FirstRunAlreadyCompletedException()
        : base("app_users already holds a row; this install has had a user and is not a first run.")
    {
    }
}
