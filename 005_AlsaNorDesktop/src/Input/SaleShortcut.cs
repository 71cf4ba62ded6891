/*
 * Maps key chords to sale-screen command names. Each SaleShortcut also carries an Arabic
 * description, an optional required permission and an optional extra chord that is honoured only
 * in web mode. SaleShortcuts holds the fixed table and resolves a pressed chord to its command. It
 * also keeps small fixed sets of command names that callers query by name: which commands are
 * handled elsewhere, and which ones SurvivesAPoisonedBasket and SurvivesACommitInFlight accept.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using AlsaNor.Core.Security;

namespace AlsaNor.Desktop.Input;

/// <summary>
/// Chord and WebChord are compared exactly and case-sensitively. A null RequiredPermission means
/// the entry names no permission.
/// </summary>
public sealed record SaleShortcut(
    string Chord,
    string CommandName,
    string DescriptionAr,
    PosPermission? RequiredPermission,
    string? WebChord = null)
{
    /// <summary>
    /// Non-empty only for command names listed in HandledElsewhere. For every other shortcut it is
    /// the empty string, so callers can show a note only where one applies.
    /// </summary>
    public string AvailabilityAr =>
        SaleShortcuts.HandledElsewhere.ContainsKey(CommandName) ? "تلقائيّ مع F10" : string.Empty;

    public bool Matches(string chord, bool isWeb)
    {
        // The web chord is an addition, not a replacement. With isWeb true, the F6 entry matches
        // both "F6" and "Alt+6"; with isWeb false it matches only "F6". The comparison is ordinal,
        // so "f6" matches nothing.
        return string.Equals(chord, Chord, StringComparison.Ordinal)
            || (isWeb && WebChord is not null
                && string.Equals(chord, WebChord, StringComparison.Ordinal));
    }
}

public static class SaleShortcuts
{
    /// <summary>
    /// CommandFor returns the first match, so order matters. Two entries share the command
    /// CompleteSale, which means F10 and Ctrl+Enter both resolve to it. Every chord and web chord
    /// in the table is distinct.
    /// </summary>
    public static IReadOnlyList<SaleShortcut> All { get; } =
    [
        new SaleShortcut("F1", "ShowShortcutHelp", "عرض لوحة الاختصارات", null),
        new SaleShortcut("Alt+Enter", "ToggleFullScreen", "ملء الشاشة", null),

        new SaleShortcut("F2", "SearchByName", "بحث عن صنف بالاسم", null),
        new SaleShortcut("F3", "EditSelectedQuantity", "تعديل كمية السطر", null),
        new SaleShortcut("F4", "EditLinePrice", "خصم السطر", PosPermission.ApplyLineDiscount),
        new SaleShortcut("F5", "DiscountInvoice", "خصم على الفاتورة", PosPermission.ApplyInvoiceDiscount),
        new SaleShortcut("F6", "ChooseCustomer", "اختيار أو تغيير العميل", null, "Alt+6"),
        new SaleShortcut("F7", "HoldInvoice", "تعليق الفاتورة", null),
        new SaleShortcut("F8", "RecallInvoice", "استرجاع فاتورة معلّقة", null),
        new SaleShortcut("F9", "SaleReturn", "مرتجع مبيعات", PosPermission.SaleReturn),
        new SaleShortcut("F10", "CompleteSale", "إتمام البيع", null),
        new SaleShortcut("Ctrl+Enter", "CompleteSale", "إتمام البيع", null),
        new SaleShortcut("F11", "OpenDrawerWithoutSale", "فتح الدرج بلا بيع", PosPermission.OpenDrawerWithoutSale,
            "Alt+1"),
        new SaleShortcut("F12", "ReprintLastReceipt", "إعادة طباعة آخر فاتورة", null, "Alt+2"),

        new SaleShortcut("Ctrl+Shift+B", "OverrideFefoBatch", "تجاوز FEFO واختيار دفعة يدويًا",
            PosPermission.OverrideFefoBatch),
        new SaleShortcut("Ctrl+D", "RecordShortageAdjustment",
            "تسجيل تعديل مخزون عند نقص", null),

        new SaleShortcut("Delete", "RemoveSelectedLine", "حذف السطر المحدد", null),
        new SaleShortcut("+", "IncrementSelectedQuantity", "زيادة الكمية", null),
        new SaleShortcut("-", "DecrementSelectedQuantity", "إنقاص الكمية", null),
        new SaleShortcut("Escape", "CancelInvoice", "إلغاء الفاتورة (بتأكيد)", null),

        new SaleShortcut("Ctrl+L", "LockScreen", "قفل الشاشة وتبديل الكاشير", null),
    ];

    /// <summary>
    /// Keyed by command name with ordinal comparison, and the value is the Arabic note kept for
    /// that command. A command listed here is what makes a shortcut's AvailabilityAr non-empty.
    /// </summary>
    public static readonly FrozenDictionary<string, string> HandledElsewhere =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["RecordShortageAdjustment"] =
                "تسجيل فرق المخزون يُطلب وحده عند إتمام البيع (F10) إذا كان الرصيد ناقصًا.",
        }.ToFrozenDictionary(StringComparer.Ordinal);

    private static readonly FrozenSet<string> PoisonSurvivors = new[]
    {
        "ShowShortcutHelp",
        "CancelInvoice",
        "RecallInvoice",
        "LockScreen",
    }.ToFrozenSet(StringComparer.Ordinal);

    private static readonly FrozenSet<string> CommitSurvivors = new[]
    {
        "ShowShortcutHelp",
    }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// Both checks are plain ordinal set lookups on command names. Any name not listed, including
    /// an unknown one, gives false. ShowShortcutHelp is the only name in both sets.
    /// </summary>
    public static bool SurvivesAPoisonedBasket(string commandName) =>
        PoisonSurvivors.Contains(commandName);

    public static bool SurvivesACommitInFlight(string commandName) =>
        CommitSurvivors.Contains(commandName);

    /// <summary>
    /// Scans All in order and returns null when no entry matches. For example, "Ctrl+Z" returns
    /// null, and so does "Alt+6" when isWeb is false.
    /// </summary>
    public static string? CommandFor(string chord, bool isWeb)
    {
        foreach (var shortcut in All)
        {
            if (shortcut.Matches(chord, isWeb))
            {
                return shortcut.CommandName;
            }
        }
        return null;
    }
}
