namespace AlsaNor.Printing.Receipts;

/// <summary>
/// Where a text line hangs. Anything but <see cref="Center"/> is drawn against the right margin, the Arabic reading start.
/// </summary>
public enum PrintedAlign
{
    Center,
    Right,

    /// <summary>The reading start of the line: the right margin on an Arabic slip.</summary>
    Start,
}
