/*
 * Turns report rows from the data layer into display-ready records for the desktop report screens.
 * Each wrapper record exposes string properties that are recomputed on every read and hold no
 * state of their own. Numbers are formatted with the invariant culture, and known status, trigger
 * and result codes map to Arabic labels, with any unknown code shown as it is.
 * ControlledRegisterLine is the exception: it only carries strings the caller has already
 * prepared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using AlsaNor.Core;
using AlsaNor.Data.Reports;
using AlsaNor.Desktop.Controls;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>سطر فرق الجرد — الزيادة والعجز</summary>
public sealed record StockCountVarianceLine(StockCountVarianceRow Row)
{
    public string BusinessDate => Row.BusinessDate;
    public string CountNumber => Row.CountNumber;
    public string ItemNameAr => Row.ItemNameAr;
    public string SectionNameAr => Row.SectionNameAr;
    public string BatchNo => Row.BatchNo;
    /// <summary>
    /// "N0" with the invariant culture always uses comma grouping and no decimals, whatever the
    /// user's locale, so 1234567 shows as "1,234,567".
    /// </summary>
    public string SystemQtyText => Row.SystemQtyBase.ToString("N0", CultureInfo.InvariantCulture);
    public string CountedQtyText => Row.CountedQtyBase.ToString("N0", CultureInfo.InvariantCulture);
    public string VarianceQtyText => Row.VarianceQtyBase.ToString("N0", CultureInfo.InvariantCulture);
    /// <summary>
    /// The variance value is printed as a plain grouped number and does not go through the money
    /// formatter that DaySessionLineRow uses.
    /// </summary>
    public string VarianceValueText => Row.VarianceValueMinor.ToString("N0", CultureInfo.InvariantCulture);
    public string CountedByNameAr => Row.CountedByNameAr;
}

/// <summary>سطر سجل الأدوية ذات الجدول — يحمل كل ما تحتاجه المراجعة</summary>
public sealed record ControlledRegisterLine(
    string WhenLocal,
    string PrescriptionNumber,
    string PatientName,
    string PatientPhone,
    string ItemNameAr,
    string QuantityAr,
    string BatchNumbers,
    string DispensedByName);

/// <summary>سطر تقرير الشكوك</summary>
public sealed record StaffSuspicionLine(StaffSuspicionRow Row)
{
    public string StaffNameAr => Row.DisplayName;
    public string ScoreText => Row.Score.ToString("N0", CultureInfo.InvariantCulture);
    public string LevelAr => TheftSignalPolicy.LabelOf(Row.Level);
    public string SignalsAr
    {
        get
        {
            // Only tallies with a positive occurrence count and a signal the policy reports as
            // measured are kept. Zero tallies and unmeasured signals are dropped silently.
            var parts = new List<string>();
            foreach (var tally in Row.Tallies)
            {
                if (tally.Occurrences > 0 && TheftSignalPolicy.IsMeasured(tally.Signal))
                    parts.Add(string.Create(CultureInfo.InvariantCulture, $"{TheftSignalPolicy.LabelOf(tally.Signal)} ×{tally.Occurrences}"));
            }
            // With nothing kept, a fixed Arabic phrase is shown instead of a blank cell. Two
            // signals with counts 3 and 1 become "label ×3 · label ×1".
            return parts.Count == 0 ? "لا شيء في هذه المدّة" : string.Join(" · ", parts);
        }
    }
}

/// <summary>سطر مجموع فروق الجرد</summary>
public sealed record StockCountVarianceGroupLine(StockCountVarianceGroup Group)
{
    public string LabelAr => Group.LabelAr;
    public string LinesText => Group.Lines.ToString("N0", CultureInfo.InvariantCulture);
    public string ShortLinesText => string.Create(CultureInfo.InvariantCulture, $"{Group.ShortLines} من {Group.Lines}");
    public string VarianceQtyText => Group.VarianceQtyBase.ToString("N0", CultureInfo.InvariantCulture);
    public string VarianceValueText => Group.VarianceValueMinor.ToString("N0", CultureInfo.InvariantCulture);
}

/// <summary>سطر سجل فحوص السلامة</summary>
public sealed record IntegrityCheckLine(IntegrityCheckRow Row)
{
    /// <summary>
    /// StartedAtUtcMs is read as Unix milliseconds and converted to this machine's local zone
    /// before formatting. The same row can therefore show different hours on machines set to
    /// different time zones.
    /// </summary>
    public string WhenText => DateTimeOffset.FromUnixTimeMilliseconds(Row.StartedAtUtcMs).ToLocalTime()
        .ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// A check type outside this list falls through to its raw code, so new types still appear,
    /// just untranslated.
    /// </summary>
    public string CheckTypeAr => Row.CheckType switch
    {
        "BatchBalanceRebuild" => "أرصدة الدفعات",
        "CustomerBalanceRebuild" => "أرصدة الزبائن",
        "QuickCheck" => "فحص سلامة الملف",
        "OutboxChainCheck" => "سلسلة صندوق الإرسال",
        _ => Row.CheckType,
    };

    /// <summary>
    /// An empty trigger reason shows a dash instead of an empty cell.
    /// </summary>
    public string TriggerAr => Row.TriggerReason switch
    {
        "" => "—",
        "Startup" => "عند الإقلاع",
        "AfterPull" => "بعد سحب",
        "Scheduled" => "مجدول",
        "Manual" => "يدوي",
        "AfterCrash" => "بعد تعطّل",
        "AfterRestore" => "بعد استعادة",
        _ => Row.TriggerReason,
    };

    public string ResultAr => Row.ResultCode switch
    {
        "Ok" => "سليم",
        "Corrected" => "صُحّح",
        "Failed" => "فشل",
        _ => Row.ResultCode,
    };

    public string RowsCheckedText => Row.RowsChecked.ToString("N0", CultureInfo.InvariantCulture);
    public string DiscrepanciesText => Row.DiscrepanciesFound.ToString("N0", CultureInfo.InvariantCulture);
    /// <summary>
    /// Only the exact ordinal text "[]" is hidden. Any other JSON, including "[ ]" with a space, is
    /// shown verbatim.
    /// </summary>
    public string DetailText => string.Equals(Row.DiscrepancyDetailJson, "[]", StringComparison.Ordinal)
        ? string.Empty : Row.DiscrepancyDetailJson;
}

/// <summary>سطر تقرير آخر الوردية — الوردية جلسة صندوق</summary>
public sealed partial record DaySessionLineRow(DaySessionLine Line)
{
    /// <summary>ما لم يُعدّ بعد يبقى «غير محسوب» — لا صفراً مزيّفاً</summary>
    public const string NotCountedAr = "لم يُحتسب";

    public Guid CashSessionId => Line.CashSessionId;
    public string SessionNumber => Line.SessionNumber;
    public string OpenedByDisplayName => Line.OpenedByDisplayName;
    public string StatusAr => Line.Status switch
    {
        "Open" => "مفتوحة",
        "Closed" => "مغلقة",
        "ForceClosed" => "إغلاق اضطراري",
        _ => Line.Status,
    };

    /// <summary>
    /// An unrecognised status gets the same warning tone as ForceClosed.
    /// </summary>
    public BadgeTone StatusTone => Line.Status switch
    {
        "Open" => BadgeTone.Info,
        "Closed" => BadgeTone.Ok,
        "ForceClosed" => BadgeTone.Warn,
        _ => BadgeTone.Warn,
    };

    /// <summary>Whether the drawer of this shift was counted.</summary>
    public bool IsCounted => Line.CountedCashMinor is not null;

    public string ExpectedCashText => MoneyText.FormatWholeDinars(Core.Money.FromMilli(Line.ExpectedCashMinor));
    /// <summary>
    /// A drawer counts as counted only when CountedCashMinor has a value. Otherwise the marker text
    /// is shown, so a missing count never looks like a zero.
    /// </summary>
    public string CountedCashText => IsCounted
        ? MoneyText.FormatWholeDinars(Core.Money.FromMilli(Line.CountedCashMinor!.Value))
        : NotCountedAr;
    /// <summary>
    /// This relies on VarianceMinor being set whenever the drawer was counted, because .Value on a
    /// null would throw. An uncounted shift leaves this column empty, while only the counted column
    /// shows the marker.
    /// </summary>
    public string DifferenceText => IsCounted
        ? MoneyText.FormatWholeDinars(Core.Money.FromMilli(Line.VarianceMinor!.Value))
        : string.Empty;
}
