using System.Globalization;

namespace AlsaNor.Data.Import;

/// <summary>
/// What a catalogue apply pass did: rows inserted, rows replaced, and rows skipped for lacking a name.
/// </summary>
public sealed record CatalogueLoadOutcome(int Inserted, int Replaced, int SkippedNoName)
{
    /// <summary>
    /// e.g. "1234 دواءً جديدًا · 0 حُدِّثت". The figures are formatted with the invariant culture,
    /// so they are written in ASCII digits.
    /// </summary>
    public string SummaryAr =>
        SkippedNoName == 0
            ? string.Create(CultureInfo.InvariantCulture, $"{Inserted} دواءً جديدًا · {Replaced} حُدِّثت")
            : string.Create(CultureInfo.InvariantCulture, $"{Inserted} دواءً جديدًا · {Replaced} حُدِّثت · {SkippedNoName} صفًّا بلا اسم لم تُقرأ");
}
