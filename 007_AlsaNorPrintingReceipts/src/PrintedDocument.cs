namespace AlsaNor.Printing.Receipts;

/// <summary>
/// A document laid out into the sequence of sections it is printed in, as one value.
/// </summary>
/// <param name="Blocks">
/// The whole document in order.
/// </param>
/// <param name="Reference">
/// Names the document.
/// </param>
public sealed record PrintedDocument(
    string Reference,
    IReadOnlyList<PrintedBlock> Blocks);
