using AlsaNor.Core.Search;
using AlsaNor.Core.Text;

namespace AlsaNor.Core.Import;

/// <summary>One inventory item a source row might refer to, ready for the planner.</summary>
/// <param name="ItemId">The item's id.</param>
/// <param name="NameAr">For the operator to confirm the match.</param>
/// <param name="Layer">Where the search placed it — this decides whether a match may be silent.</param>
/// <param name="CurrentPackPriceMilli">The item's price now, so a change can be measured rather
/// than guessed, and nothing is written when the price already matches.</param>
public sealed record ImportCandidate(
    Guid ItemId,
    string NameAr,
    SearchLayer Layer,
    long CurrentPackPriceMilli);

/// <summary>
/// Which inventory item a row of a foreign pharmacy's price list means, and what should happen to
/// it — deliberately free of I/O so the mistakes it must never make can be tested directly.
///
/// <para>Silence is earned: only a match on a rung no weaker than <see cref="AutoMatchCeiling"/>,
/// with no second item on the same rung, is planned without a question. Every weaker match, and
/// every ambiguous one, is shown to the operator; every unreadable price is refused with a reason
/// rather than a second guess.</para>
/// </summary>
public static class PriceImportPlanner
{
    /// <summary>The weakest search rung a line's name may close on without a question.</summary>
    public const SearchLayer AutoMatchCeiling = SearchLayer.Contains;

    /// <summary>
    /// A rise or fall of this much or more is flagged in the plan even when the name matched —
    /// the common cause is a column that is not the importer's price, and one applied to every
    /// matching item is a price keyed in wrong at scale. <see cref="SuspectPercentSettingKey"/>
    /// names the setting that holds the facility's own figure, so a catalogue that legitimately
    /// reprices by more than the default can raise it.
    /// </summary>
    public const int DefaultSuspectPercent = 100;

    /// <summary>The settings key that holds the facility's own jump threshold, in whole percent.</summary>
    public const string SuspectPercentSettingKey = "import.price_jump_warn_percent";

    /// <summary>Plans one source row against the candidates the search produced for its name.</summary>
    public static ImportPlanLine Decide(
        int lineNumber,
        string sourceName,
        string sourceCode,
        long? priceMilli,
        string rawPrice,
        IReadOnlyList<ImportCandidate> candidates,
        int suspectPercent = DefaultSuspectPercent)
    {
        // Only the candidate list is checked for null; a null name or code is read as empty below
        // rather than rejected.
        ArgumentNullException.ThrowIfNull(candidates);
        var name = (sourceName ?? string.Empty).Trim();
        var code = (sourceCode ?? string.Empty).Trim();

        if (name.Length == 0)
            return Unknown(lineNumber, name, code, "السطر بلا اسم صنف.");
        // A missing reading is refused here, before any candidate is looked at, so an unreadable
        // price never becomes a new item or a price change.
        if (priceMilli is not { } price)
            return Unknown(lineNumber, name, code, $"السعر غير مقروء: «{rawPrice}».");
        if (price <= 0)
            // A zero or negative price is never imported.
            return Unknown(lineNumber, name, code, "سعر صفر أو سالب لا يُستورَد.");

        // No candidate at all means a new item; the current price is zero and no change or flag is
        // reported, since there is nothing to compare against.
        if (candidates.Count == 0)
            return new ImportPlanLine(lineNumber, name, code, null, string.Empty,
                ImportLineVerdict.New, 0, price, 0, false, "غير موجود في المخزون — يُنشأ صنف جديد.");

        // The first candidate is taken as the strongest, so the search must hand them over ordered
        // from strongest rung to weakest.
        var best = candidates[0];
        // Rungs compare by their numeric value, with a larger value meaning a weaker match;
        // anything weaker than the ceiling is left for the operator.
        if ((int)best.Layer > (int)AutoMatchCeiling)
            return Unknown(lineNumber, name, code, $"تشابه تقريبي فقط مع «{best.NameAr}» — لا مطابقة تلقائية.");

        // Two different items answering the name on the same rung are ambiguous, and the one the
        // operator might otherwise take silently may be the wrong product.
        if (candidates.Count > 1 && candidates[1].Layer == best.Layer && candidates[1].ItemId != best.ItemId)
            return Unknown(lineNumber, name, code,
                $"يحتمل أكثر من صنف: «{best.NameAr}» و«{candidates[1].NameAr}».");

        // An exact match in milli units is reported as unchanged, so re-importing the same list
        // writes nothing.
        var current = best.CurrentPackPriceMilli;
        if (current == price)
            return new ImportPlanLine(lineNumber, name, code, best.ItemId, best.NameAr,
                ImportLineVerdict.Unchanged, current, price, 0, false, "السعر كما هو.");

        // Example: 2 000 milli now and 5 000 milli on the list gives 15 000 basis points, which is
        // 150%.
        var changePercentBp = ChangeBasisPoints(current, price);
        // The threshold is whole percent and the change is in basis points, hence the factor of
        // 100; 150% against the default 100 is flagged. A threshold below 1 turns the flag off,
        // and an item with no price before is never flagged.
        var suspect = suspectPercent >= 1 && current > 0 && Math.Abs((long)changePercentBp) >= suspectPercent * 100L;

        return new ImportPlanLine(lineNumber, name, code, best.ItemId, best.NameAr,
            ImportLineVerdict.PriceChange, current, price, changePercentBp, suspect,
            ChangeAr(current, price, changePercentBp, suspect));
    }

    /// <summary>The rise or fall between two readings, in basis points, signed; zero when there is no prior.</summary>
    /// <remarks>
    /// Computed in <c>Int128</c>: a price multiplied by 10 000 can overflow a <c>long</c>, and a
    /// wrapped result that fits an <c>int</c> would read as a small, trustworthy change — silently
    /// clearing the very flag that is there to catch it. Saturated if the change itself will not
    /// fit an <c>int</c>.
    /// </remarks>
    public static int ChangeBasisPoints(long oldPriceMilli, long newPriceMilli)
    {
        // With no prior price there is no base to divide by, and the result is zero rather than a
        // division by zero.
        if (oldPriceMilli <= 0)
            return 0;

        // The difference is scaled before dividing so the fraction is kept; the division truncates
        // toward zero, so 2 000 to 2 001 gives 5 basis points.
        var basisPoints = (((Int128)newPriceMilli) - oldPriceMilli) * 10_000 / oldPriceMilli;
        // Saturating keeps an enormous jump as a huge number, so it still crosses the flag
        // threshold instead of wrapping around.
        if (basisPoints > int.MaxValue)
            return int.MaxValue;
        if (basisPoints < int.MinValue)
            return int.MinValue;
        return (int)basisPoints;
    }

    /// <summary>«ارتفع 40٪» — the direction as a word, the size as an unsigned number.</summary>
    private static string ChangeAr(long oldPriceMilli, long newPriceMilli, int changeBp, bool suspect)
    {
        // This matches the case where the change was reported as zero, so a first price is not
        // mislabelled as a fall of 0%.
        if (oldPriceMilli <= 0)
            return "سُعِّر لأول مرة — لا سعر سابق للمقارنة.";

        // The size is rounded to whole percent with half away from zero: 250 basis points reads as
        // 3%, and -250 also reads as 3%, with the direction given by the word.
        var percent = (int)Math.Round(Math.Abs(changeBp) / 100d, MidpointRounding.AwayFromZero);
        var word = newPriceMilli > oldPriceMilli ? "ارتفع" : "انخفض";
        // Invariant formatting keeps the digits unaffected by the current culture.
        var change = FormattableString.Invariant($"{word} {percent}٪");
        return suspect ? change + " · ⚠ احتمال خطأ" : change;
    }

    /// <summary>
    /// An Unknown line carries no item and zero prices, so nothing is applied from it and only the
    /// reason is shown.
    /// </summary>
    private static ImportPlanLine Unknown(int lineNumber, string name, string code, string reasonAr)
        => new(lineNumber, name, code, null, string.Empty,
            ImportLineVerdict.Unknown, 0, 0, 0, false, reasonAr);
}
