namespace AlsaNor.Core.Hr;

/// <summary>
/// One disciplinary ordinal on a line. A column of ordinals is not arithmetical
/// data: <c>AVG</c> over it would read fine and say nothing.
/// </summary>
public enum DisciplineLevel
{
    /// <summary>
    /// These are ordinals, not amounts: comparing them is meaningful, but adding or averaging them
    /// is not.
    /// </summary>
    Grace = 0,
    Warning = 1,
    Penalty = 2,
}
