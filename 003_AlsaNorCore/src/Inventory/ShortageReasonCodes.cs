/*
 * Defines the five fixed shortage reason codes with their Arabic labels, plus two exceptions for
 * failed stock moves. One exception carries the requested and available base quantities with a
 * reason. The other names a batch whose stock changed between allocation and commit. Both format
 * their English messages with the invariant culture, so the numbers read the same in any locale.
 */
using System.Collections.Frozen;
using System.Globalization;

namespace AlsaNor.Core.Inventory;

public static class ShortageReasonCodes
{
    public const string StockCount = "StockCount";
    public const string Breakage = "Breakage";
    public const string Sample = "Sample";
    public const string UnrecordedSale = "UnrecordedSale";
    public const string Other = "Other";

    /// <summary>
    /// IsKnown checks the Arabic map rather than this list, so a code added above has to be added
    /// to both to be listed and accepted.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [StockCount, Breakage, Sample, UnrecordedSale, Other];

    private static readonly FrozenDictionary<string, string> Arabic = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [StockCount] = "جرد ناقص",
        [Breakage] = "كسر",
        [Sample] = "عيّنة",
        [UnrecordedSale] = "بيع غير مسجَّل",
        [Other] = "أخرى",
    }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// An unknown code comes back unchanged as its own label, so an unexpected stored reason still
    /// shows text instead of failing.
    /// </summary>
    public static string ArabicFor(string code) => Arabic.TryGetValue(code, out var text) ? text : code;

    /// <summary>
    /// The null test comes first, so a null code gives false without reaching the dictionary
    /// lookup.
    /// </summary>
    public static bool IsKnown(string code) => code is not null && Arabic.ContainsKey(code);
}

public sealed class StockShortageException : Exception
{
    public StockShortageException(Guid itemId, long requestedQtyBase, long availableQtyBase, ShortageReason reason)
        : base(string.Format(CultureInfo.InvariantCulture,
            "Item {0}: {1} base units requested, {2} available ({3}).", itemId, requestedQtyBase, availableQtyBase, reason))
    {
        ItemId = itemId;
        RequestedQtyBase = requestedQtyBase;
        AvailableQtyBase = availableQtyBase;
        Reason = reason;
    }

    public Guid ItemId { get; }

    public long RequestedQtyBase { get; }

    public long AvailableQtyBase { get; }

    public ShortageReason Reason { get; }

    /// <summary>
    /// An all-expired shortage gets a message sending the user to the supplier-return action
    /// instead of quantities, because that stock may not be sold. Every other reason shows
    /// available against requested, for example 3 of 10.
    /// </summary>
    public string ArabicMessage => Reason == ShortageReason.AllBatchesExpired
        ? "توجد كمية منتهية الصلاحية من هذا الصنف — لا يجوز صرفها. استخدم [مرتجع مورّد] من شاشة الصلاحية."
        : string.Format(CultureInfo.InvariantCulture, "الكمية المتاحة {0} فقط من أصل {1} المطلوبة.", AvailableQtyBase, RequestedQtyBase);
}

public sealed class ConcurrentStockChangeException : Exception
{
    public ConcurrentStockChangeException(Guid itemBatchId)
        : base(string.Format(CultureInfo.InvariantCulture,
            "Batch {0} changed between allocation and commit; the guarded UPDATE affected no row.", itemBatchId))
    {
        ItemBatchId = itemBatchId;
    }

    public Guid ItemBatchId { get; }
}
