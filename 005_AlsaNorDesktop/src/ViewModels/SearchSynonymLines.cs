using System;
using System.Globalization;
using AlsaNor.Core.Search;
using AlsaNor.Data.Search;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>A synonym-kind choice: the value the store takes and its Arabic label.</summary>
public sealed record SearchTermKindChoice(string Value, string LabelAr);

/// <summary>One synonym in the list, with the facts the pharmacist reads.</summary>
public sealed class SearchSynonymLine
{
    public SearchSynonymLine(ItemSearchTerm term)
    {
        ArgumentNullException.ThrowIfNull(term);
        Term = term;
    }

    public ItemSearchTerm Term { get; }

    public Guid Id => Term.Id;

    public string TermText => Term.Term;

    /// <summary>
    /// An unknown kind code falls through to the raw code, so a new kind still shows something
    /// rather than an empty cell.
    /// </summary>
    public string KindAr => Term.Kind switch
    {
        "Trade" => "تجاريّ",
        "Scientific" => "علميّ",
        "Local" => "محلّيّ",
        "Shorthand" => "اختصار",
        "Misspelling" => "خطأ شائع",
        "Foreign" => "أجنبيّ",
        _ => Term.Kind,
    };

    /// <summary>
    /// An unknown source shows its enum name rather than failing.
    /// </summary>
    public string SourceAr => Term.Source switch
    {
        SearchTermSource.Catalogue => "من الفهرس",
        SearchTermSource.Manual => "أضافه موظّف",
        SearchTermSource.Learned => "تعلّمه البرنامج",
        _ => Term.Source.ToString(),
    };

    /// <summary>
    /// An unknown source takes the same "Ok" tone as Shipped.
    /// </summary>
    public string SourceTone => Term.Source switch
    {
        SearchTermSource.Catalogue => "Ok",
        SearchTermSource.Manual => "Neutral",
        SearchTermSource.Learned => "Info",
        _ => "Ok",
    };

    /// <summary>How often the term was searched and then sold under; empty when unused.</summary>
    public string EvidenceText =>
        Term.EvidenceCount == 0 ? string.Empty : Term.EvidenceCount.ToString("N0", CultureInfo.InvariantCulture);
}
