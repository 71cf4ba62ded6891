using AlsaNor.Core.Text;

namespace AlsaNor.Core.Import;

/// <summary>
/// The column positions a catalogue file maps onto.
/// Every field is a zero-based header index; <c>-1</c> means the file carries no such column, which is a
/// value, not an exception — <c>IsUsable</c> is what decides whether the file can be parsed at all.
/// </summary>
public sealed record CatalogueColumns(int Code, int TradeNameAr, int TradeNameEn, int ScientificNameAr,
    int ScientificNameEn, int CompanyAr, int CompanyEn, int DosageFormAr, int DosageFormEn,
    int StrengthText, int PackDescription, int SourceName = -1, int TherapeuticGroup = -1)
{
    /// <summary>The requirement is a usable name — Arabic or English, of either the trade or the scientific name.
    /// A row with no name cannot be found by a search and cannot be pulled into stock.</summary>
    public bool IsUsable => TradeNameAr >= 0 || TradeNameEn >= 0 || ScientificNameAr >= 0 || ScientificNameEn >= 0;

    /// <summary>
    /// The one sentence a file with no usable name is answered with — or <c>null</c> when the mapping is usable.
    /// </summary>
    public string? ComplaintAr => IsUsable
        ? null
        : "لم يُعثر على أيّ عمود اسم في الصف الأول من الملف — لا اسم تجاري ولا اسم علمي، بالعربية ولا بالإنجليزية. صفٌّ بلا اسم لا يظهر في بحث ولا يُسحب إلى المخزون.";

    /// <summary>How many of the twelve indices before the therapeutic group the header supplied.</summary>
    public int MatchedCount => new[] { Code, TradeNameAr, TradeNameEn, ScientificNameAr, ScientificNameEn,
        CompanyAr, CompanyEn, DosageFormAr, DosageFormEn, StrengthText, PackDescription, SourceName }.Count(index => index >= 0);
}

/// <summary>
/// The catalogue column matching — one implementation behind every catalogue file.
/// </summary>
public static class CatalogueColumnMap
{
    /// <summary>The code the catalogue writes — bare, with the underscore, spaced, Arabic or English.</summary>
    public static IReadOnlyList<string> CodeHeadings { get; } =
    [
        "catalogue_code", "x_national_code", "الكود الوطني", "رقم التسجيل", "كود التسجيل", "الكود", "الرمز",
        "registration no", "registration number", "national code", "catalogue code", "code",
    ];

    /// <summary>
    /// The words that mark a barcode column, which a catalogue code heading must not be mistaken for.
    /// </summary>
    public static IReadOnlyList<string> BarcodeWords { get; } = ["باركود", "الباركود", "barcode", "ean", "gtin", "upc"];

    /// <summary>
    /// Source headings — the list name a catalogue file carries. A heading that also holds a scientific word is
    /// refused.
    /// </summary>
    public static IReadOnlyList<string> SourceHeadings { get; } =
    [
        "source_name", "source", "اسم المصدر", "اسم القائمة", "المصدر", "القائمة", "المرجع", "list name", "list", "reference",
    ];

    /// <summary>The words a scientific-name heading is told apart by.</summary>
    public static IReadOnlyList<string> ScientificWords { get; } =
    [
        "العلمي", "علمي", "المادة الفعالة", "الفعالة", "التركيب", "التركيبة", "scientific", "generic", "inn", "active", "composition", "ingredient",
    ];

    /// <summary>
    /// The trade names, Arabic then English. A heading that also holds a scientific word is refused, so the
    /// scientific-name column is not taken for the trade name.
    /// </summary>
    public static IReadOnlyList<string> TradeArHeadings { get; } =
    [
        "trade_name_ar", "الاسم التجاري بالعربي", "الاسم التجاري عربي", "التجاري عربي",
        "اسم الصنف بالعربي", "الاسم بالعربي", "الاسم العربي", "الاسم التجاري", "التجاري", "اسم الصنف", "اسم المادة", "اسم الدواء", "الاسم",
    ];

    public static IReadOnlyList<string> TradeEnHeadings { get; } =
    [
        "trade_name_en", "الاسم التجاري بالانجليزي", "الاسم التجاري انجليزي", "التجاري انجليزي",
        "trade name", "brand name", "product name", "item name", "drug name",
    ];

    public static IReadOnlyList<string> ScientificArHeadings { get; } =
    [
        "scientific_name_ar", "الاسم العلمي بالعربي", "الاسم العلمي عربي", "المادة الفعالة بالعربي",
        "الاسم العلمي", "العلمي", "المادة الفعالة", "التركيبة", "التركيب",
    ];

    public static IReadOnlyList<string> ScientificEnHeadings { get; } =
    [
        "scientific_name_en", "الاسم العلمي بالانجليزي", "الاسم العلمي انجليزي",
        "scientific name", "generic name", "active ingredient", "composition", "inn",
    ];

    public static IReadOnlyList<string> CompanyArHeadings { get; } =
    [
        "company_ar", "الشركة بالعربي", "الشركة عربي", "المنتج بالعربي",
        "الشركة المصنعة", "الشركة", "المصنع", "الوكيل",
    ];

    public static IReadOnlyList<string> CompanyEnHeadings { get; } =
    [
        "company_en", "الشركة بالانجليزي", "الشركة انجليزي",
        "company", "manufacturer", "marketing", "agent", "supplier",
    ];

    public static IReadOnlyList<string> FormArHeadings { get; } = ["dosage_form_ar", "الشكل الصيدلاني", "الشكل الصيدلي", "الشكل"];

    public static IReadOnlyList<string> FormEnHeadings { get; } = ["dosage_form_en", "dosage form", "pharmaceutical form", "form"];

    public static IReadOnlyList<string> StrengthHeadings { get; } = ["strength_text", "التركيز", "العيار", "الجرعة", "strength", "concentration", "dose"];

    /// <summary>
    /// The pharmacological class. The catalogue names its column <c>x_group</c>; a heading the parser does not
    /// recognise here leaves the index at <c>-1</c>.
    /// </summary>
    public static IReadOnlyList<string> TherapeuticGroupHeadings { get; } =
    [
        "x_group", "therapeutic_group", "الزمرة", "الزمرة العلاجية", "التصنيف العلاجي", "atc group", "therapeutic class",
    ];

    public static IReadOnlyList<string> PackHeadings { get; } =
    [
        "pack_description", "العبوة", "وصف العبوة", "حجم العبوة", "pack", "package", "pack size", "presentation",
    ];

    /// <summary>
    /// The header index for each catalogue column — one match per field, searching the candidate names in order
    /// across the whole header.
    /// </summary>
    public static CatalogueColumns For(IReadOnlyList<string> header)
    {
        ArgumentNullException.ThrowIfNull(header);

        // Each field is matched on its own, so two fields can settle on the same column. A plain
        // "الاسم" heading matches both the Arabic trade name and, through the English list,
        // nothing else, yet a heading such as "الاسم العلمي" is kept off the trade name only by
        // the refuse list.
        return new CatalogueColumns(
            Code: Find(header, CodeHeadings, refuse: BarcodeWords),
            TradeNameAr: Find(header, TradeArHeadings, refuse: ScientificWords),
            TradeNameEn: Find(header, TradeEnHeadings, refuse: ScientificWords),
            ScientificNameAr: Find(header, ScientificArHeadings, refuse: null),
            ScientificNameEn: Find(header, ScientificEnHeadings, refuse: null),
            CompanyAr: Find(header, CompanyArHeadings, refuse: null),
            CompanyEn: Find(header, CompanyEnHeadings, refuse: null),
            DosageFormAr: Find(header, FormArHeadings, refuse: null),
            DosageFormEn: Find(header, FormEnHeadings, refuse: null),
            StrengthText: Find(header, StrengthHeadings, refuse: null),
            PackDescription: Find(header, PackHeadings, refuse: null),
            SourceName: Find(header, SourceHeadings, refuse: ScientificWords),
            TherapeuticGroup: Find(header, TherapeuticGroupHeadings, refuse: null));
    }

    /// <summary>First header cell (zero-based) whose normalised text contains the normalised heading, or <c>-1</c>.</summary>
    /// <param name="refuse">Words the matched header cell must not contain.</param>
    private static int Find(IReadOnlyList<string> header, IReadOnlyList<string> headings, IReadOnlyList<string>? refuse)
    {
        // The outer loop runs over candidate headings, so list order is the priority: a cell
        // matching an earlier heading wins even if it comes after a cell matching a later one.
        // Specific headings therefore sit before short ones like "code" or "الاسم".
        foreach (var wanted in headings)
        {
            var normalizedWanted = ArabicTextNormalizer.Normalize(wanted);
            // A heading that normalises to empty would be contained in every cell and match the
            // first column, so it is skipped.
            if (normalizedWanted.Length == 0)
            {
                continue;
            }

            for (var i = 0; i < header.Count; i++)
            {
                var normalizedHeader = ArabicTextNormalizer.Normalize(header[i]);
                // Matching is by containment, not equality: "code" matches "item code" and "inn"
                // matches any cell containing those letters, such as "dinner".
                if (normalizedHeader.Length > 0 && normalizedHeader.Contains(normalizedWanted, StringComparison.Ordinal)
                    && (refuse is null || !ContainsAny(normalizedHeader, refuse)))
                {
                    return i;
                }
            }
        }

        return -1;
    }

    private static bool ContainsAny(string normalizedHeader, IReadOnlyList<string> words)
    {
        foreach (var word in words)
        {
            // Refuse words are normalised the same way as headers so Arabic spelling variants
            // compare alike.
            var normalized = ArabicTextNormalizer.Normalize(word);
            if (normalized.Length > 0 && normalizedHeader.Contains(normalized, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }
}
