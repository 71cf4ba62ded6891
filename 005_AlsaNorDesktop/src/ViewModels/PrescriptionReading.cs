namespace AlsaNor.Desktop.ViewModels;

/// <summary>One READ pass over a page image: the reader that made it, whether that reader
/// sends the image off this machine, and the words it extracted, gathered into visual
/// lines.</summary>
/// <remarks>
/// <para><c>LeftTheBuilding</c> is kept apart from the text because the two answer
/// different questions: how much a reader read, and where the image went to be read. When
/// two readers read equally much, the caller prefers the one that kept the page here.</para>
/// <para>One PAGE at a time, on purpose: a medical receipt is a complete list and
/// CONCATENATING two readings would build a nonsense prescription out of them. The
/// caller takes the reading with the most <see cref="Characters"/>, and that reading's
/// lines alone become the queue's <c>WrittenText</c>, one verbatim line per array
/// entry.</para></remarks>
public sealed record PrescriptionReading(
    string ReaderNameAr,
    bool LeftTheBuilding,
    IReadOnlyList<string> Lines)
{
    /// <summary>How many characters this page gave the reader in total. The caller keeps the
    /// page with the most of them.</summary>
    public int Characters => Lines.Sum(l => l.Length);
}
