/*
 * Holds one catalogue row with paired Arabic and English text, and derives a display name and
 * search terms from it, skipping null or whitespace values.
 */
using System;
using System.Collections.Generic;

namespace AlsaNor.Data.Catalogue;

public sealed record CatalogueEntry(
    Guid Id,
    string SourceName,
    string CatalogueCode,
    string TradeNameAr,
    string TradeNameEn,
    string ScientificNameAr,
    string ScientificNameEn,
    string CompanyAr,
    string CompanyEn,
    string DosageFormAr,
    string DosageFormEn,
    string StrengthText,
    string PackDescription,
    Guid? PulledItemId
)
{
    /// <summary>
    /// Falls back in order: Arabic trade name, English trade name, then the scientific names, and
    /// yields an empty string when all four are blank.
    /// </summary>
    public string DisplayNameAr => First(TradeNameAr, TradeNameEn, ScientificNameAr, ScientificNameEn);

    public IReadOnlyList<string> Terms
    {
        get
        {
            // Rebuilt on each access, giving up to seven terms in fixed order, with duplicates
            // kept.
            var terms = new List<string>();
            Add(terms, TradeNameAr);
            Add(terms, TradeNameEn);
            Add(terms, ScientificNameAr);
            Add(terms, ScientificNameEn);
            Add(terms, CompanyAr);
            Add(terms, CompanyEn);
            Add(terms, CatalogueCode);
            return terms;
        }
    }

    private static void Add(List<string> into, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            into.Add(value);
    }

    private static string First(params string[] candidates)
    {
        foreach (var c in candidates)
            if (!string.IsNullOrWhiteSpace(c))
                return c;
        return string.Empty;
    }
}
