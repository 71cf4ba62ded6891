/*
 * Signals that a looked-up app_users id matched no row, and keeps that id so the caller can report
 * which one was missing.
 */
namespace AlsaNor.Data.Identity;

/// <summary>
/// No <c>app_users</c> row carries the requested id.
/// </summary>
public sealed class UnknownAppUserException : Exception
{
    public UnknownAppUserException(Guid appUserId)
        : base($"No app_users row carries id {appUserId}.")
    {
        AppUserId = appUserId;
    }

    /// <summary>
    /// Here and in the message-and-inner constructor, AppUserId is never set and stays Guid.Empty.
    /// </summary>
    public UnknownAppUserException()
    {
    }

    public UnknownAppUserException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    public Guid AppUserId { get; }
}
