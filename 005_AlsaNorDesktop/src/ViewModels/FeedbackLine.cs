using AlsaNor.Data.Feedback;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// A <see cref="FeedbackNote"/> in the terms a grid draws it in — the kind and
/// the clock a reader needs first.
/// </summary>
public sealed class FeedbackLine
{
    /// <summary>Argument only.</summary>
    public FeedbackLine(FeedbackNote note)
    {
        ArgumentNullException.ThrowIfNull(note);
        Note = note;
    }

    /// <summary>The underlying note.</summary>
    public FeedbackNote Note { get; }

    /// <summary>The kind, in its label form.</summary>
    public string KindAr => Note.KindAr;

    /// <summary>The human's words, as written.</summary>
    public string Body => Note.Body;

    /// <summary>Who wrote it.</summary>
    public string WrittenByUsername => Note.WrittenByUsername;

    /// <summary>When, to the minute, in the operator's clock.</summary>
    public string WhenAr => string.Create(System.Globalization.CultureInfo.InvariantCulture,
        $"{Note.BusinessDate} {System.DateTimeOffset.FromUnixTimeMilliseconds(Note.CreatedAtUtcMs).ToLocalTime():HH:mm}");

    /// <summary>Which build was running when the person noted it.</summary>
    public string AppVersion => Note.AppVersion;
}
