namespace AlsaNor.Data.Inventory;

/// <summary>
/// A DIFFERENT user tried to cancel an open stock-count session. Cancelling another counter's session
/// needs an approver, because its counted lines are frozen by the cancel.
/// </summary>
/// <remarks>
/// The message is internal log text; <see cref="ArabicMessage"/> is surfaced in the UI.
/// </remarks>
public sealed class StockCountNotYoursException
    : InvalidOperationException
{
    /// <summary>
    /// The log text names the session by countNumber while SessionId keeps the key;
    /// InvariantCulture keeps the English message the same whatever culture the host runs under.
    /// </summary>
    public StockCountNotYoursException(Guid sessionId, string countNumber)
        : base(string.Format(
              System.Globalization.CultureInfo.InvariantCulture,
              "Stock count session '{0}' was opened by somebody else; cancelling another counter's session "
            + "needs an approver, because its counted lines are frozen by the cancel.",
            countNumber))
    {
        SessionId = sessionId;
        CountNumber = countNumber;
    }

    public Guid SessionId { get; }

    /// <summary>The session's printable number, for the message.</summary>
    public string CountNumber { get; }

    /// <summary>
    /// Built on each read from CountNumber, so it always matches the number the English message
    /// names; the Arabic text is fixed, never localized by culture.
    /// </summary>
    public string ArabicMessage =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture,
                      "جلسة الجرد {0} فتحها شخص آخر. إلغاؤها يحتاج موافقة.", CountNumber);
}
