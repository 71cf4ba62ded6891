namespace AlsaNor.Core.Search;

/// <summary>
/// The matcher layers, strictest first (Sightings/sightings.md §1 — the
/// build brief: "exact -> prefix -> substring -> trigram", with the phonetic layer
/// landing as the fifth). A candidate
/// names the STRICTEST layer and term source that carried it; ordering within a
/// layer is the deterministic revenue/alphabetical chain, never a confidence
/// score that would carry no meaning the owner could inspect.
/// </summary>
public enum SearchLayer
{
    /// <summary>
    /// The numeric order is the strictness order, so a lower value is a stricter layer.
    /// </summary>
    Exact = 0,
    StartsWith = 1,
    Contains = 2,
    Fuzzy = 3,
    Phonetic = 4
}
