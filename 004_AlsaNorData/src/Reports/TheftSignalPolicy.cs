using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace AlsaNor.Data.Reports;

/// <summary>
/// The NUMBERS of the theft watch: each signal's weight, each aggravated event's weight, the
/// per-signal cap, the risk levels and their Arabic labels, and the boundary between measured
/// and unmeasured signals.
/// <para>
/// Pure arithmetic. The weights and thresholds are fixed in code — nothing here reads or writes
/// settings. Every weight lands on a staff account, never on a single till.
/// </para>
/// </summary>
public static class TheftSignalPolicy
{
    /// <summary>
    /// The cash variance tolerance, in milli money units (1,000 whole money units). A till
    /// difference below it is not treated as an incident.
    /// </summary>
    public const long CashVarianceToleranceMilli = 1000000L;

    /// <summary>
    /// The stocktake shortage value floor, in milli money units (5,000 whole money units).
    /// </summary>
    public const long StocktakeShortageValueFloorMilli = 5000000L;

    /// <summary>THE high discount: 15% in basis points.</summary>
    public const int HighDiscountBp = 1500;

    /// <summary>A staff account at 50 or over stands out for inspection.</summary>
    public const int InvestigateAt = 50;

    /// <summary>A score from 20 up is watched.</summary>
    public const int WatchAt = 20;

    /// <summary>
    /// The Arabic heading shown above the unmeasured signals: their zero does not mean a clean record.
    /// </summary>
    public const string UnmeasuredHeadingAr = "إشارتان من التسع غير مقيستين، وصفرهما لا يعني البراءة:";

    /// <summary>The note that the weights and thresholds are fixed and not owner-tunable.</summary>
    public const string WeightsAreFixedNoteAr = "الأوزان والعتبات ثابتة في هذا الإصدار ولا يضبطها المالك — شاشةٌ يضبط المالك أوزانها تُخبره بما ضبطها عليه.";

    /// <summary>The watch informs; nothing accuses.</summary>
    public const string InformsOnlyNoteAr = "الإشارة تُعلِم، والمالك يقرّر: لا شيء هنا يتّهم أحداً ولا يمنع أحداً من العمل.";

    /// <summary>
    /// The weight of one ordinary occurrence of a signal. The unmeasured signals weigh nothing.
    /// </summary>
    public static int WeightOf(TheftSignal signal) => signal switch
    {
        TheftSignal.StocktakeShortage => 25,
        TheftSignal.CashVariance => 12,
        TheftSignal.SaleReturn => 8,
        TheftSignal.HighDiscount => 8,
        TheftSignal.WriteOff => 5,
        TheftSignal.PettyExpense => 5,
        TheftSignal.PriceChange => 3,
        TheftSignal.FreeSale => 0,
        TheftSignal.ItemDeletion => 0,
        _ => throw new ArgumentOutOfRangeException(nameof(signal), signal, "Unknown theft signal."),
    };

    /// <summary>
    /// The weight of one AGGRAVATED occurrence of a signal. A write-off's aggravated occurrence
    /// weighs <see cref="WatchAt"/>; every other signal keeps its ordinary weight.
    /// </summary>
    public static int AggravatedWeightOf(TheftSignal signal) => signal switch
    {
        TheftSignal.WriteOff => WatchAt,
        _ => WeightOf(signal),
    };

    /// <summary>The most one signal can raise a score — three aggravated occurrences.</summary>
    public static int CapOf(TheftSignal signal) => 3 * AggravatedWeightOf(signal);

    /// <summary>
    /// Whether a signal is measured in this release; free sale and item deletion are not.
    /// </summary>
    public static bool IsMeasured(TheftSignal signal) => signal switch
    {
        TheftSignal.FreeSale => false,
        TheftSignal.ItemDeletion => false,
        _ => true,
    };

    /// <summary>
    /// The points one signal's tally contributes: ordinary occurrences at the ordinary weight plus
    /// aggravated occurrences at the aggravated weight, capped at <see cref="CapOf"/>.
    /// </summary>
    public static int PointsFor(TheftSignalTally tally)
    {
        // A null tally is rejected before its counts are read.
        ArgumentNullException.ThrowIfNull(tally);
        // Negative counts are rejected here rather than clamped, because they could pull a score
        // below zero, and LevelOf refuses a negative score.
        if (tally.Occurrences < 0 || tally.AggravatedOccurrences < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(tally), tally.Occurrences, "A signal cannot occur a negative number of times.");
        }
        // Aggravated occurrences form a subset of the occurrences. If they could outnumber them,
        // the ordinary count used above would turn negative and cancel out points.
        if (tally.AggravatedOccurrences > tally.Occurrences)
        {
            throw new ArgumentOutOfRangeException(nameof(tally), tally.AggravatedOccurrences, "Aggravated occurrences are a subset of occurrences and cannot outnumber them.");
        }

        // Ordinary occurrences are counted at the ordinary weight and aggravated ones at the
        // aggravated weight, so an aggravated event is never counted twice. For a write-off with 4
        // occurrences of which 1 is aggravated, that gives 3 × 5 + 1 × 20 = 35 points. checked
        // turns an overflowing tally into an exception instead of a wrapped, possibly negative
        // score.
        int points = checked((tally.OrdinaryOccurrences * WeightOf(tally.Signal))
            + (tally.AggravatedOccurrences * AggravatedWeightOf(tally.Signal)));
        // The cap is applied per signal, before summing, so no single signal can raise a score by
        // more than three aggravated occurrences' worth. The write-off cap is 60, which on its own
        // passes InvestigateAt. The stocktake shortage cap is 75, and the price change cap is 9,
        // which never reaches WatchAt. Unmeasured signals weigh 0, so their cap is 0 and they
        // always score 0 whatever their count.
        return Math.Min(points, CapOf(tally.Signal));
    }

    /// <summary>The summed score of one staff account — the sum of each tally's capped points.</summary>
    public static int ScoreOf(IReadOnlyList<TheftSignalTally> tallies)
    {
        // A null list is rejected, while an empty one is accepted and scores zero.
        ArgumentNullException.ThrowIfNull(tallies);
        int score = 0;
        for (int index = 0; index < tallies.Count; index++)
        {
            // Points are summed per tally, and the same signal is not merged across tallies. A
            // list holding two tallies for one signal therefore gets that signal's cap twice. An
            // empty list scores 0, which is Clean.
            score = checked(score + PointsFor(tallies[index]));
        }

        return score;
    }

    /// <summary>The level of a score; <see cref="TheftRiskLevel.Clean"/> is reachable only by a score of zero.</summary>
    public static TheftRiskLevel LevelOf(int score)
    {
        if (score < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(score), score, "A suspicion score cannot be negative.");
        }

        // Only an exact zero is Clean. Any single point, even one price change worth 3, lands in
        // Low, so a small score is never shown as clean.
        if (score == 0)
        {
            return TheftRiskLevel.Clean;
        }

        // Both thresholds are inclusive. A score of 20 is Watch and a score of 50 is Investigate;
        // 1 to 19 is Low.
        return score >= InvestigateAt
            ? TheftRiskLevel.Investigate
            : score >= WatchAt ? TheftRiskLevel.Watch : TheftRiskLevel.Low;
    }

    /// <summary>The Arabic label of a risk level — the word an owner reads.</summary>
    public static string LabelOf(TheftRiskLevel level) => level switch
    {
        TheftRiskLevel.Clean => "نظيف",
        TheftRiskLevel.Low => "منخفض",
        TheftRiskLevel.Watch => "متوسط (راقب)",
        TheftRiskLevel.Investigate => "مرتفع (تحقّق الآن)",
        _ => throw new ArgumentOutOfRangeException(nameof(level), level, "Unknown risk level."),
    };

    /// <summary>The Arabic label of a signal.</summary>
    public static string LabelOf(TheftSignal signal) => signal switch
    {
        TheftSignal.CashVariance => "عجز/فائض الخزينة",
        TheftSignal.StocktakeShortage => "نقص جرد",
        TheftSignal.SaleReturn => "استرداد نقدي",
        TheftSignal.FreeSale => "بيع حر",
        TheftSignal.WriteOff => "إتلاف",
        TheftSignal.HighDiscount => "خصم مرتفع",
        TheftSignal.ItemDeletion => "حذف عنصر",
        TheftSignal.PettyExpense => "مصروف نثري",
        TheftSignal.PriceChange => "تغيير سعر",
        _ => throw new ArgumentOutOfRangeException(nameof(signal), signal, "Unknown theft signal."),
    };

    /// <summary>
    /// WHY an unmeasured signal's zero is not a measured zero, in one Arabic sentence; empty for
    /// a measured signal.
    /// </summary>
    public static string UnmeasuredReasonAr(TheftSignal signal) => signal switch
    {
        TheftSignal.FreeSale => "لا يُقاس: «البيع الحر» مرفوض بقرار D-48 — الحاجة تُلبّى بأصناف «متنوّعات» مسعّرة فعلاً، فلا يوجد مسار بيع حر ليُحصى.",
        TheftSignal.ItemDeletion => "لا يُقاس: لا يوجد في البرنامج أي مسار يحذف صنفاً أو دفعة — العمود موجود بلا كاتب، والصنف يُوقَف بـ«غير فعّال» وهذا ليس حذفاً.",
        _ => string.Empty,
    };

    /// <summary>The seven measured signals.</summary>
    public static ImmutableArray<TheftSignal> Measured { get; } = ImmutableCollectionsMarshal.AsImmutableArray(new[]
    {
        TheftSignal.StocktakeShortage, TheftSignal.WriteOff, TheftSignal.CashVariance, TheftSignal.SaleReturn,
        TheftSignal.HighDiscount, TheftSignal.PettyExpense, TheftSignal.PriceChange,
    });

    /// <summary>The signals this release cannot measure (free sale and item deletion).</summary>
    public static ImmutableArray<TheftSignal> Unmeasured { get; } = ImmutableCollectionsMarshal.AsImmutableArray(new[]
    {
        TheftSignal.FreeSale, TheftSignal.ItemDeletion,
    });
}
