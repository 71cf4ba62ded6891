namespace AlsaNor.Core.Import;

/// <summary>Why a scanned page could not be read as a table.</summary>
public enum ScannedReadingProblem
{
    /// <summary>
    /// None (0) is the default value, so an unset problem reads as no problem.
    /// </summary>
    None = 0,
    NoTable = 1,
    ColumnsNotFound = 2,
}
