namespace AlsaNor.Core.Import;

/// <summary>The plan for one incoming price sheet: every row it carries, and what
/// applying it would do against the current catalogue.
///
/// The counts of changed prices, unchanged prices and new equipment are derived
/// from the lines here, so the screen and the record cannot disagree.
/// </summary>
public sealed record ImportPlan(string SourceLabel, IReadOnlyList<ImportPlanLine> Lines)
{
    public static ImportPlan Empty { get; } =
        new(string.Empty, Array.Empty<ImportPlanLine>());

    /// <summary>
    /// Each count rescans Lines on every read; none is stored, so they always match the lines.
    /// </summary>
    public int PriceChangeCount => Lines.Count(l => l.Verdict == ImportLineVerdict.PriceChange);
    public int UnchangedCount   => Lines.Count(l => l.Verdict == ImportLineVerdict.Unchanged);
    public int NewCount         => Lines.Count(l => l.Verdict == ImportLineVerdict.New);
    public int UnknownCount     => Lines.Count(l => l.Verdict == ImportLineVerdict.Unknown);

    /// <summary>Lines whose price moved by an implausible margin, counted
    /// separately so they can be confirmed.</summary>
    public int SuspectCount => Lines.Count(l => l.IsSuspect);

    /// <summary>One Arabic sentence describing what applying this plan does.</summary>
    public string SummaryAr
    {
        get
        {
            // Invariant culture keeps the counts in ASCII digits whatever the current culture.
            string s = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{PriceChangeCount} تغيّر سعر · {NewCount} جديدة · {UnknownCount} مجهولة" +
                $" · {UnchangedCount} بلا تغيير");
            // The suspect clause is appended only when there is at least one suspect line, e.g. "3
            // تغيّر سعر · 1 جديدة · 0 مجهولة · 5 بلا تغيير · ⚠ 1 احتمال خطأ".
            return SuspectCount == 0 ? s : s + string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $" · ⚠ {SuspectCount} احتمال خطأ");
        }
    }
}
