using AlsaNor.Core.Search;

namespace AlsaNor.Data.Search;

/// <summary>
/// One typed search label for an item, with its normalized form, sound-key, kind, source and
/// evidence count.
/// </summary>
public sealed record ItemSearchTerm(
    Guid Id,
    Guid ItemId,
    string Term,
    string TermNormalized,
    string SoundKey,
    string Kind,
    SearchTermSource Source,
    int EvidenceCount);
