using AlsaNor.Core.Text;

namespace AlsaNor.Core.Import;

/// <summary>Which column of a pharmacy price list carries the name, the price and the code.</summary>
/// <param name="Name">The column holding the item's name, or -1 when there is none by one of its names.</param>
/// <param name="Price">The column holding the price to set, or -1.</param>
/// <param name="Code">The column holding the foreign code, or -1.</param>
public sealed record PriceListColumns(int Name, int Price, int Code)
{
    /// <summary>A name and a price are both present — the minimum a list is imported with.</summary>
    public bool IsUsable => Name >= 0 && Price >= 0;

    /// <summary>
    /// What to say when <see cref="IsUsable"/> is false — or <c>null</c> when it is true. Stated
    /// rather than guessed: "solving" a missing column by treating another column as the price, or
    /// the first column as the name, would apply the wrong figures to every item without a question.
    /// </summary>
    public string? ComplaintAr => (Name, Price) switch
    {
        ( >= 0, >= 0) => null,
        (_, >= 0)     => "لم يُعثر على عمود الاسم في الصف الأول من الملف.",
        ( >= 0, _)    => "لم يُعثر على عمود السعر في الصف الأول من الملف.",
        _             => "لم يُعثر على عمود الاسم ولا عمود السعر في الصف الأول من الملف.",
    };
}

/// <summary>
/// Finds the columns of a pharmacy's price list by the words its own first row uses for them —
/// pure functions, so the cases that go wrong can be tested without a file.
///
/// <para>Why these words and not a column index: a price list's columns change over time, and
/// their order cannot be relied on.</para>
///
/// <para>A list may carry both a selling price (<c>سعر البيع</c>) and a purchase price
/// (<c>سعر الشراء</c>). The price search therefore passes over any column whose heading carries a
/// purchase or cost word, so such a list is never imported at its cost.</para>
/// </summary>
public static class PriceListColumnMap
{
    /// <summary>Names for the column that names the item (Arabic first, then English).</summary>
    public static IReadOnlyList<string> NameHeadings { get; } =
    [
        "اسم الصنف",
        "اسم المادة",
        "اسم الدواء",
        "الصنف",
        "المادة",
        "الاسم",
        "اسم",
        "item name",
        "product name",
        "drug name",
        "description",
        "item",
        "product",
        "name",
    ];

    /// <summary>
    /// Names for the column that sets the price — the pharmacy's own sale price first, then the
    /// plain <c>سعر</c>/<c>السعر</c> a single-price list uses, then English spellings, with the
    /// bare <c>price</c> last.
    /// </summary>
    public static IReadOnlyList<string> PriceHeadings { get; } =
    [
        "سعر البيع",
        "سعر المفرد",
        "السعر الجديد",
        "سعر",
        "السعر",
        "sale price",
        "selling price",
        "new price",
        "retail",
        "price",
    ];

    /// <summary>Words that mark a PURCHASE price — never taken as the selling price, whatever it is called.</summary>
    public static IReadOnlyList<string> CostWords { get; } =
    [
        "الشراء",
        "شراء",
        "الكلفة",
        "كلفة",
        "تكلفة",
        "cost",
        "purchase",
        "buying",
        "buy",
    ];

    /// <summary>Names for the column that carries the pharmacy's own code for an item.</summary>
    public static IReadOnlyList<string> CodeHeadings { get; } =
    [
        "الكود",
        "الرمز",
        "رقم الصنف",
        "باركود",
        "code",
        "item code",
        "barcode",
        "sku",
    ];

    /// <summary>The pharmacy's columns, read from its own first row.</summary>
    public static PriceListColumns For(IReadOnlyList<string> header)
    {
        // A null header row is rejected; an empty one leaves every column at -1.
        ArgumentNullException.ThrowIfNull(header);
        // Only the price search skips cost columns; a name or code heading that contains a cost
        // word is still accepted.
        return new PriceListColumns(Find(header, NameHeadings, refuseCosts: false),
                                    Find(header, PriceHeadings, refuseCosts: true),
                                    Find(header, CodeHeadings, refuseCosts: false));
    }

    /// <summary>
    /// The first column whose normalised heading contains one of the words, trying the words in
    /// order — and, when asked, passing over any column whose heading carries a cost word.
    /// </summary>
    private static int Find(IReadOnlyList<string> header, IReadOnlyList<string> headings, bool refuseCosts)
    {
        // The heading list sets the priority and columns only break ties. A column matching an
        // earlier heading wins even when a column to its left matches a later one, which is why
        // the lists run from specific to generic.
        foreach (var heading in headings)
        {
            // Headings and cells go through the same normaliser, so spelling variants it folds
            // together match each other.
            var normalised = ArabicTextNormalizer.Normalize(heading);
            // A heading that normalises to nothing would be contained in every cell, so it is
            // skipped.
            if (normalised.Length == 0)
                continue;

            for (var i = 0; i < header.Count; i++)
            {
                var cell = ArabicTextNormalizer.Normalize(header[i]);
                // This is a substring test, so a short heading such as a bare price word also
                // matches longer headings that contain it, including a purchase price heading. The
                // cost check below is what keeps that column out.
                if (cell.Length == 0 || !cell.Contains(normalised, StringComparison.Ordinal))
                    continue;
                // A skipped cost column does not end the search; a later column, or a later
                // heading, may still supply the selling price.
                if (refuseCosts && IsCost(cell))
                    continue;
                return i;
            }
        }
        // No match gives -1, which the column record reports rather than falling back to some
        // other column.
        return -1;
    }

    private static bool IsCost(string normalisedHeading)
    {
        foreach (var word in CostWords)
        {
            // Cost words are normalised the same way, since they are checked against a heading
            // that is already normalised.
            var normalised = ArabicTextNormalizer.Normalize(word);
            if (normalisedHeading.Contains(normalised, StringComparison.Ordinal))
                return true;
        }
        return false;
    }
}

/// <summary>
/// The columns of a scanned sheet whose two factors multiply to the line total, with the number
/// of rows whose own cells close that way.
/// </summary>
public sealed record ScannedFactorColumns(int FactorA, int FactorB, int LineTotal, int RowsThatClose);

/// <summary>The columns of an evening count — the money columns, with the settlement that chose them.</summary>
public sealed record ScannedMoneyColumns(
    int Qty, int UnitPrice, int LineTotal, int RowsThatClose, QuantitySettledBy SettledBy);
