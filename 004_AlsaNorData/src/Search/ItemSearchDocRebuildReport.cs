namespace AlsaNor.Data.Search;

/// <summary>
/// What one search-document rebuild found and did.
/// </summary>
public sealed record ItemSearchDocRebuildReport(
    int Filled,
    int Corrected,
    int WithoutSearchableName);
