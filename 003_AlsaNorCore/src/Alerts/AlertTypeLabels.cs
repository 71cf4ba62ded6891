using System.Collections.Frozen;

namespace AlsaNor.Core.Alerts;

/// <summary>
/// The Arabic label for each alert type, in ONE place (Sightings/sightings.md §4,
/// "the seam missing a constant, by construction"). The label was a per-site Arabic switch
/// everywhere the alert was shown — ClearDeadLetter covered ten of sixteen producer types and
/// sent the rest to a raw name, while the sync screen's parallel map emitted the design's own
/// wording for the same alerts. One map removes the shape:
/// a type without an entry RENDERS THE RAW NAME (the next gap stays loud), and a NEW
/// producer that inserts a row WITHOUT updating the paired 'public readonly string[] All' array
/// still renders it raw — adding a type is still manual, but it is now a localisation
/// decision made exactly once, in one place, covering every surface.
/// </summary>
public static class AlertTypeLabels
{
    /// <summary>
    /// The alert types the application can insert, in one place: The occurrence-keyed producer prefixes plus the singleton 'LicenseExpiring' and
    /// 'BackupFailed' (Backlog.md 'Alert taxonomy itself'). A producer names its type from this vocabulary rather than re-typing the string, so an inserted row always carries a type the
    /// LocalAlert.Alert.Type CHECK admits and the sync screen's grouping is generated from the same bytes as the writer.
    /// </summary>
    public static readonly string[] All = ["ExpiringSoon", "Expired", "LowStock", "OutOfStock", "NegativeStock", "SyncStalled",
                                           "SyncDead", "CashVariance", "LicenseExpiring", "BackupFailed", "DepletedWithStock",
                                           "ClockSkew", "ReKeyRequired", "QuarantinedEvents"];

    /// <summary>Immutable content constant &#8212; every reader shares one allocation.</summary>
    private static readonly System.Collections.Frozen.FrozenDictionary<string, string> Map = new Dictionary<string, string>(System.StringComparer.Ordinal)
    {
        ["ExpiringSoon"] = "قاربت الصلاحية",
        ["Expired"] = "انتهت الصلاحية",
        ["LowStock"] = "مخزون منخفض",
        ["OutOfStock"] = "نفد من المخزون",
        ["NegativeStock"] = "كمية سالبة — يلزم جرد",
        ["SyncStalled"] = "المزامنة متأخّرة",
        ["SyncDead"] = "المزامنة متوقّفة",
        ["CashVariance"] = "فرق في الدرج",
        ["LicenseExpiring"] = "الترخيص يقارب الانتهاء",
        ["BackupFailed"] = "فشل نسخ احتياطيّ",
        ["DepletedWithStock"] = "دفعة مُستنفدة وعليها رصيد",
        // The three producer types the screen's own map already
        // carried must have an entry HERE too — three parallel maps is the defect this
        // constant exists to end.
        ["ClockSkew"] = "ساعة الجهاز منحرفة",
        ["ReKeyRequired"] = "يلزم تجديد المفتاح",
        ["QuarantinedEvents"] = "أحداث محجوزة",
    }.ToFrozenDictionary(System.StringComparer.Ordinal);

    /// <summary>The Arabic label, or the raw type name when no label exists — a gap shows, it never throws.</summary>
    public static string LabelAr(string alertType) => Map.TryGetValue(alertType, out string? label) ? label : alertType;
}
