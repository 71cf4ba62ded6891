/*
 * Wraps one audit entry as display strings: local time to the minute, an Arabic severity label
 * with a matching tone, the action label, the user name or a fallback, a signed whole-dinar
 * amount, and the chain sequence number.
 */
using System.Globalization;
using AlsaNor.Core;
using AlsaNor.Core.Audit;
using AlsaNor.Data.Reports;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>قيد مُعرَّب مستوٍ للعرض.</summary>
public sealed class AuditLogLine
{
    /// <param name="entry">قيد القراءة.</param>
    public AuditLogLine(AuditLogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        Entry = entry;
    }

    /// <summary>قيد القراءة.</summary>
    /// <returns>القيد.</returns>
    public AuditLogEntry Entry
    {
        get;
    }

    public string WhenText => DateTimeOffset.FromUnixTimeMilliseconds(Entry.OccurredAtUtcMs)
        .ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>تسمية الخطورة بالعربيّة.</summary>
    /// <returns>تسمية الخطورة.</returns>
    public string SeverityAr => Entry.Severity switch
    {
        "Critical" => "حرج",
        "Warning" => "تحذير",
        _ => "عادي",
    };

    /// <summary>
    /// Any severity other than Critical or Warning, including unknown values, gets the Ok tone,
    /// matching the default label.
    /// </summary>
    public string SeverityTone => Entry.Severity switch
    {
        "Critical" => "Danger",
        "Warning" => "Warn",
        _ => "Ok",
    };

    public string ActionAr => AuditActionLabels.LabelAr(Entry.Action);
    /// <summary>
    /// An empty name shows the fallback text, and UserUnknown below lets the view style that case.
    /// </summary>
    public string UserAr => Entry.UserNameAr.Length > 0 ? Entry.UserNameAr : "غير معروف";
    public bool UserUnknown => Entry.UserNameAr.Length == 0;
    public string EntityAr => Entry.EntityType;

    /// <summary>
    /// المبلغ بإشارته — «−٥٠ د.ك» للسالب. الصفر يُكنى بشُرطة.
    /// </summary>
    /// <returns>المبلغ مغلّفاً بالرمز.</returns>
    public string AmountText => Entry.AmountImpactMinor == 0
        ? "—"
        : (Entry.AmountImpactMinor > 0 ? "+" : "−") + MoneyText.FormatWholeDinars(
            Money.FromMilli(Math.Abs(Entry.AmountImpactMinor)));

    public string NoteAr => Entry.Note;
    /// <summary>
    /// Grouped with invariant separators, so 12345 shows as 12,345.
    /// </summary>
    public string SeqText => Entry.ChainSeq.ToString("N0", CultureInfo.InvariantCulture);
}
