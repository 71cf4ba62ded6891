namespace AlsaNor.Data.Sales;

/// <summary>
/// Raised when an operation needs an Open session; Status carries the stored value as read.
/// </summary>
public sealed class CashSessionNotOpenException : Exception
{
    public CashSessionNotOpenException(Guid cashSessionId, string status)
        : base($"Cash session {cashSessionId} is '{status}', not 'Open'.")
    {
        CashSessionId = cashSessionId;
        Status = status;
    }

    public Guid CashSessionId { get; }

    public string Status { get; }

    /// <summary>
    /// The user message speaks of a missing open shift whatever the actual status was.
    /// </summary>
    public string ArabicMessage => "لا توجد وردية نقدية مفتوحة على هذا الجهاز. افتح الوردية قبل البيع.";
}

/// <summary>
/// A second open session for a user on a device already holding one.
///
/// Carries the existing session's id so the caller does not have to go looking for it.
/// </summary>
public sealed class CashSessionAlreadyOpenException : Exception
{
    /// <summary>
    /// The id is the session already open, not a new one, so the caller can resume or close it.
    /// </summary>
    public CashSessionAlreadyOpenException(Guid existingSessionId)
        : base($"Cash session {existingSessionId} is already open for this user on this device.")
    {
        ExistingSessionId = existingSessionId;
    }

    public Guid ExistingSessionId { get; }

    public string ArabicMessage => "لديك وردية نقدية مفتوحة على هذا الجهاز. أغلقها قبل فتح وردية جديدة.";
}
