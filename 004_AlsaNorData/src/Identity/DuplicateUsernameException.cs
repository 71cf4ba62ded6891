namespace AlsaNor.Data.Identity;

/// <summary>
/// Another account already carries the requested username. The column
/// is UNIQUE, but the failure the store raises names nobody and
/// suggests nothing — which is fine for a log line and useless on a
/// screen that has to say something.
/// </summary>
/// <remarks>
/// <para>
/// Typed rather than left as the store's constraint exception so the
/// page can say "that name is taken; try another" instead of showing
/// <c>UNIQUE constraint failed: app_users.username</c>.
/// </para>
/// </remarks>
public sealed class DuplicateUsernameException : Exception
{
    /// <summary>
    /// Empty rather than null when the parameterless or message constructors are used, so a page
    /// reading it never has to check for null.
    /// </summary>
    public string Username { get; } = string.Empty;

    /// <summary>
    /// The name goes into the message so a log line says which username collided.
    /// </summary>
    public DuplicateUsernameException(string username)
        : base($"The username '{username}' is already registered.")
    {
        Username = username;
    }

    public DuplicateUsernameException()
    {
    }

    public DuplicateUsernameException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
