using System.Collections.Frozen;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// Which screens may open on a second monitor.
/// <para>
/// An allowlist, and the polarity matters: a newly added destination stays off the second monitor
/// until it is listed here.
/// </para>
/// </summary>
public static class SecondWindowPolicy
{
    /// <summary>
    /// The sale screen, which opens in one window only.
    /// </summary>
    public const string SaleKey = "Sale";

    /// <summary>Whether <paramref name="destinationKey"/> may open on the second monitor.</summary>
    /// <remarks>
    /// Ordinal equality against a fixed set; <c>null</c> is never allowed.
    /// </remarks>
    public static bool MayOpen(string? destinationKey) =>
        destinationKey is not null && ReadableSet.Contains(destinationKey);

    /// <summary>
    /// The Arabic refusal for a destination the second window will not open. Empty input collapses to the
    /// generic line, so a stray blank argument can never read as an accusation naming the empty key.
    /// </summary>
    public static string RefusalAr(string? destinationKey) => destinationKey switch
    {
        null or "" => "اختر شاشة من القائمة أولًا.",
        SaleKey => "شاشة البيع تفتح في نافذة واحدة فقط — الدرج واحد والوردية واحدة.",
        _ => "هذه الشاشة تفتح في النافذة الرئيسية فقط. النافذة الثانية للقراءة: لوحة التحكم والتقارير.",
    };

    /// <summary>
    /// The destinations that may open, in menu order. Read-only so no destination can be slipped in
    /// at runtime.
    /// </summary>
    public static IReadOnlyList<string> Readable { get; } = ["Dashboard", "Reports"];

    /// <summary>
    /// Built once from Readable with ordinal comparison. Keys differing only in case, such as
    /// "reports", are refused, and a later change to Readable would not show here because the set
    /// is already frozen.
    /// </summary>
    private static readonly FrozenSet<string> ReadableSet = Readable.ToFrozenSet(StringComparer.Ordinal);
}
