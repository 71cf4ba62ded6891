namespace AlsaNor.Core.Import;

/// <summary>What kind of file an import was given.</summary>
public enum ImportFileKind
{
    /// <summary>
    /// The explicit numbers are the enum's integer values, so renumbering changes the meaning of
    /// any value already stored as an integer.
    /// </summary>
    Delimited = 0,
    Workbook = 1,
    Refused = 2,
}
