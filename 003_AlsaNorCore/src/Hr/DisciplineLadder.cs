namespace AlsaNor.Core.Hr;

/// <summary>Whether the ladder lets a level be recorded, and the Arabic reason when it does not.</summary>
public sealed record DisciplineLadderVerdict(bool IsAllowed, string ReasonAr);

/// <summary>
/// The discipline ladder «سماح، إنذار، عقوبة»: a level is recorded only when every level below it
/// is already on record, so no rung is skipped. Judged over the recorded levels alone.
/// </summary>
public static class DisciplineLadder
{
    /// <summary>The Arabic name of a level.</summary>
    public static string LabelAr(DisciplineLevel level) => level switch
    {
        DisciplineLevel.Grace => "سماح",
        DisciplineLevel.Warning => "إنذار",
        DisciplineLevel.Penalty => "عقوبة",
        _ => level.ToString(),
    };

    /// <summary>The next level the record calls for: one above the highest recorded, or the first rung.</summary>
    public static DisciplineLevel Suggest(IEnumerable<DisciplineLevel> recorded)
    {
        ArgumentNullException.ThrowIfNull(recorded);
        DisciplineLevel? highest = null;
        foreach (var level in recorded)
        {
            if (highest is null || level > highest)
            {
                highest = level;
            }
        }

        return highest switch
        {
            null => DisciplineLevel.Grace,
            DisciplineLevel.Grace => DisciplineLevel.Warning,
            _ => DisciplineLevel.Penalty,
        };
    }

    /// <summary>Allows <paramref name="level"/> when it does not pass the suggested next level.</summary>
    public static DisciplineLadderVerdict Check(IEnumerable<DisciplineLevel> recorded, DisciplineLevel level)
    {
        var next = Suggest(recorded);
        return level <= next
            ? new DisciplineLadderVerdict(true, string.Empty)
            : new DisciplineLadderVerdict(false,
                $"لا يجوز تخطّي درجة في سلّم الانضباط: الدرجة التالية «{LabelAr(next)}» وليست «{LabelAr(level)}».");
    }
}
