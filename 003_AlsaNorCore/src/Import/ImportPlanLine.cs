namespace AlsaNor.Core.Import;

/// <summary>One row of an import, resolved against the current catalogue.</summary>
public sealed record ImportPlanLine(
    int LineNumber,
    string SourceName,
    string SourceCode,
    /// <summary>
    /// The catalogue row this row identifies, or null when nothing identifies it.
    /// </summary>
    Guid? ItemId,
    string? MatchedNameAr,
    ImportLineVerdict Verdict,
    long OldPriceMilli,
    long NewPriceMilli,
    /// <summary>Signed change in basis points (1/100 of a percent).</summary>
    int ChangeBp,
    /// <summary>The change exceeds the sanity envelope and must be confirmed.</summary>
    bool IsSuspect,
    string? ReasonAr);
