namespace AlsaNor.Data.Identity;

/// <summary>
/// The change would demote or deactivate the last active Owner, which
/// would leave nobody able to create another.
/// </summary>
public sealed class LastOwnerException : Exception
{
    /// <summary>
    /// Carries the id of the account whose change was refused, so the page can point at that row;
    /// the other constructors leave it Guid.Empty.
    /// </summary>
    public LastOwnerException(Guid appUserId)
        : base("This is the last active Owner; demoting or deactivating it would leave nobody able to create another.")
    {
        AppUserId = appUserId;
    }

    public LastOwnerException()
    {
    }

    public LastOwnerException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    public Guid AppUserId { get; }
}
