using AlsaNor.Core.Text;

namespace AlsaNor.Core.Search;

/// <summary>
/// The outcome of the LASA guard for one ranked result set.
/// </summary>
/// <param name="Ambiguity">
/// A pair of different, confusable items ranked close to each other, in
/// Arabic — non-empty only when the pharmacist would likely pick the wrong
/// one. The one banner the guard is allowed to raise.
/// </param>
/// <param name="DidYouMean">
/// A one-edit spelling suggestion, in Arabic, when the top hit is the only
/// close match; empty otherwise.
/// </param>
/// <param name="SoundAlike">
/// Ongoing sound-alike notes, in Arabic, for hits that are phonetic
/// matches. Tooltip material, never a banner.
/// </param>
public sealed record LasaVerdict(string Ambiguity, string DidYouMean, string SoundAlike)
{
    /// <summary>The guard stayed silent.</summary>
    public static LasaVerdict Silent { get; } = new(string.Empty, string.Empty, string.Empty);

    /// <summary>True when the guard wants to stop the pharmacist.</summary>
    public bool IsAmbiguous => Ambiguity.Length > 0;
}

/// <summary>
/// The LASA guard — the pure half of the look-alike/sound-alike check. It reads
/// a ranked result set and decides what, if anything, to show.
/// </summary>
public static class LasaGuard
{
    /// <summary>
    /// Two different matches within this edit distance are a LASA pair.
    /// </summary>
    public const int ConfusableEditDistance = 2;

    /// <summary>A spelling fix may be at most one edit away.</summary>
    public const int SuggestionCeiling = 1;

    /// <summary>Names the two confusable matches and asks for a deliberate choice.</summary>
    public static string AmbiguityAr(string first, string second)
        => string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"تنبيه: الكتابة تحتمل دوائين — «{first}» و«{second}». اختر الصنف بنفسك.");

    /// <summary>The one-edit spelling fix, offered as a suggestion.</summary>
    public static string DidYouMeanAr(string name)
        => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"هل تقصد: «{name}»؟");

    /// <summary>The sound-alike notes, as one ongoing tooltip line.</summary>
    public static string SoundAlikeAr(IEnumerable<string> names)
        => string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"طابقت بالنطق لا بالحروف: {string.Join("، ", names.Select(n => "«" + n + "»"))}. راجع الاسم على العلبة.");

    /// <summary>
    /// Reads a ranked result set and decides what to show. <paramref name="matches"/>
    /// is what <see cref="ItemSearchEngine.Rank"/> returned, best first.
    /// </summary>
    public static LasaVerdict Evaluate(IReadOnlyList<SearchMatch> matches)
    {
        ArgumentNullException.ThrowIfNull(matches);

        // An empty result raises nothing, including no sound-alike note.
        if (matches.Count == 0)
        {
            return LasaVerdict.Silent;
        }

        var top = matches[0];

        var ambiguity = string.Empty;

        foreach (var rival in matches.Skip(1))
        {
            // Same-item entries are never a LASA pair with themselves.
            if (rival.ItemId == top.ItemId)
            {
                continue;
            }

            // A different item outside the top's band is skipped. Later rivals are still
            // examined, since they may be in band.
            if (!InTheSameBand(top, rival))
            {
                continue;
            }

            // Only the first confusable in-band rival is named. The banner always pairs it with
            // the top hit.
            if (AreConfusable(top.DisplayNameAr, rival.DisplayNameAr))
            {
                ambiguity = AmbiguityAr(top.DisplayNameAr, rival.DisplayNameAr);

                break;
            }
        }

        var didYouMean = string.Empty;

        // A spelling fix is offered only when there is no ambiguity banner, the top hit is
        // approximate and one edit away, and no other item shares its band. This keeps the guard
        // from suggesting one of two competing drugs.
        if (ambiguity.Length == 0
            && top.Layer is SearchLayer.Fuzzy or SearchLayer.Phonetic
            && top.Distance <= SuggestionCeiling
            && !HasRival(matches, top))
        {
            didYouMean = DidYouMeanAr(top.DisplayNameAr);
        }

        // This covers every phonetic hit, not only the top one. Duplicate display names are listed
        // once.
        var soundAlike = matches
            .Where(m => m.Layer == SearchLayer.Phonetic)
            .Select(m => m.DisplayNameAr)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        return new LasaVerdict(
            ambiguity,
            didYouMean,
            soundAlike.Length == 0 ? string.Empty : SoundAlikeAr(soundAlike));
    }

    /// <summary>Whether any other item rivals the top hit at almost the same standing.</summary>
    private static bool HasRival(IReadOnlyList<SearchMatch> matches, SearchMatch top)
        => matches.Any(m => m.ItemId != top.ItemId && InTheSameBand(top, m));

    /// <summary>
    /// Two matches are rivals for the pharmacist's attention when they sit on
    /// one another's heels: both approximate, or the same layer at the same
    /// distance. A pricier unrelated hit on a weaker layer is the ranking
    /// earning its keep, not a LASA pair.
    /// </summary>
    private static bool InTheSameBand(SearchMatch top, SearchMatch rival)
        => (IsApproximate(top.Layer) && IsApproximate(rival.Layer))
           || (top.Layer == rival.Layer && top.Distance == rival.Distance);

    private static bool IsApproximate(SearchLayer layer)
        => layer is SearchLayer.Fuzzy or SearchLayer.Phonetic;

    /// <summary>
    /// Two names are a LASA pair when they are within
    /// <see cref="ConfusableEditDistance"/> edits <i>or</i> sound alike — the
    /// anxiety is the same either way, only the spelling differs.
    /// </summary>
    private static bool AreConfusable(string first, string second)
    {
        // Names are normalized here as well, so confusability is judged on the same form the
        // search matched on.
        var a = ArabicTextNormalizer.Normalize(first);
        var b = ArabicTextNormalizer.Normalize(second);

        // An empty normalized name is never confusable.
        if (a.Length == 0 || b.Length == 0)
        {
            return false;
        }

        // Example: names two edits apart are confusable. Three edits apart fall through to the
        // sound check.
        if (EditDistance.Within(a, b, ConfusableEditDistance) >= 0)
        {
            return true;
        }

        var soundA = ArabicSoundMap.SoundKey(a);
        var soundB = ArabicSoundMap.SoundKey(b);

        // Two empty sound keys are not a sound-alike pair.
        return soundA.Length > 0 && string.Equals(soundA, soundB, StringComparison.Ordinal);
    }
}
