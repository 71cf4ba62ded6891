namespace AlsaNor.Printing.Receipts;

/// <summary>
/// What a line of text is on the slip; the renderer turns the role into a font size and leading.
/// </summary>
/// <remarks>
/// <see cref="ReceiptRenderer"/> sizes <see cref="Header"/>, <see cref="Small"/> and <see cref="Total"/> on their own and
/// every other role as <see cref="Body"/>.
/// </remarks>
public enum PrintedTextRole
{
    /// <summary>The pharmacy name at the top of a receipt.</summary>
    Header,

    /// <summary>An ordinary line.</summary>
    Body,

    /// <summary>Address, phone, the digits under a bar, the brand line.</summary>
    Small,

    /// <summary>The total, and a shelf label's location code.</summary>
    Total,

    /// <summary>A supporting line of a report (address, phone, a note).</summary>
    Detail,

    /// <summary>A heading line of a report or payslip.</summary>
    Heading,

    /// <summary>A caption line under a title.</summary>
    Caption,

    /// <summary>A line that must stand out, such as a cash variance.</summary>
    Strong,

    /// <summary>The title line of a printed page.</summary>
    Title,
}
