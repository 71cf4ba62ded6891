namespace AlsaNor.Printing.Receipts;

/// <summary>
/// The size of a <see cref="PrintedBlock.Spacer"/>. <see cref="Section"/> takes the renderer's section gap, everything else
/// its item gap.
/// </summary>
public enum PrintedGap
{
    /// <summary>Between the sections of a slip.</summary>
    Section,

    /// <summary>Between the items of a list.</summary>
    Item,

    /// <summary>A small break inside a section.</summary>
    Small,
}
