namespace AlsaNor.Data.Inventory;

/// <summary>
/// A stock count confirmation was refused because no line has a counted quantity: an uncounted line never
/// posts as zero, so a session with no counted line has nothing to adjust.
/// </summary>
/// <remarks>
/// The message is internal log text; <see cref="ArabicMessage"/> is surfaced in the UI.
/// </remarks>
public sealed class NothingCountedException : InvalidOperationException
{
    /// <summary>
    /// The message embeds the Guid itself, since this session has no count number passed in.
    /// </summary>
    public NothingCountedException(Guid sessionId)
        : base(string.Format(
              System.Globalization.CultureInfo.InvariantCulture,
              "Stock count session {0} has no counted line; an uncounted line is never posted as zero.",
              sessionId))
    {
        SessionId = sessionId;
    }

    public Guid SessionId { get; }

    /// <summary>
    /// Constant text without the session id, unlike the log message, so the display never shows a
    /// Guid.
    /// </summary>
    public string ArabicMessage => "لم يُسجَّل أي عدّ بعد. لا يُرحَّل جرد فارغ.";
}
