/*
 * Adapts the stock-count data layer for the desktop screen. A gateway forwards each call unchanged
 * to one of three injected objects, and small records turn reader rows into display text. The row
 * records format numbers with the invariant culture. Uncounted quantities show a dash, so a real
 * zero count stays distinguishable, and variances carry an explicit sign (3 becomes "+3", -2
 * becomes "-2", 0 stays "0"). Lot hints depend on LotRowCount and LotSpansShelves, which callers
 * set at construction. Their defaults describe a lot with a single row, so no hint appears.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.Settings;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>أسماء أسباب التصحيح بالعربية.</summary>
internal static class ArabicCorrectionReasons
{
    /// <summary>
    /// Adds no mapping of its own; the Arabic name comes entirely from
    /// StockCorrectionReasons.ArabicFor.
    /// </summary>
    public static string For(string code)
        => AlsaNor.Data.Inventory.StockCorrectionReasons.ArabicFor(code);
}

/// <summary>غلاف رقيق فوق خدمة الجرد وقارئ الجدولة وقارئ عتبات الموافقة، تستدعيه الشاشة بدل
/// الخدمات مباشرة.</summary>
public sealed class StockCountGateway : IStockCountGateway
{
    private readonly StockCountService _counts;
    private readonly StockCountScheduleReader _schedule;
    private readonly ApprovalThresholdReader _thresholds;

    public StockCountGateway(StockCountService counts, StockCountScheduleReader schedule,
        ApprovalThresholdReader thresholds)
    {
        // Rejecting nulls here means every forwarding member below can use its field without a
        // check.
        ArgumentNullException.ThrowIfNull(counts);
        ArgumentNullException.ThrowIfNull(schedule);
        ArgumentNullException.ThrowIfNull(thresholds);
        _counts = counts;
        _schedule = schedule;
        _thresholds = thresholds;
    }

    /// <summary>
    /// Each gateway member passes its arguments, including the cancellation token, straight through
    /// and returns the underlying task as is.
    /// </summary>
    public Task<Guid> OpenAsync(string scopeType, Guid? scopeRefId, string? scopeLocationCode,
        bool blind, Guid appUserId, CancellationToken cancellationToken = default)
        => _counts.OpenAsync(scopeType, scopeRefId, scopeLocationCode, blind, appUserId, cancellationToken);

    public Task<ApprovalThresholds> ReadApprovalThresholdsAsync(CancellationToken cancellationToken = default)
        => _thresholds.ReadAsync(cancellationToken);

    public Task<IReadOnlyList<StockCountDue>> ReadDueAsync(int take, CancellationToken cancellationToken = default)
        => _schedule.ReadDueAsync(take, cancellationToken);

    public Task<IReadOnlyList<StockCountLine>> ReadLinesAsync(Guid sessionId, CancellationToken cancellationToken = default)
        => _counts.ReadLinesAsync(sessionId, cancellationToken);

    public Task RecordCountAsync(Guid sessionId, Guid itemBatchId, long countedQtyBase, Guid appUserId,
        CancellationToken cancellationToken = default)
        => _counts.RecordCountAsync(sessionId, itemBatchId, countedQtyBase, appUserId, cancellationToken);

    /// <summary>
    /// Unlike RecordCountAsync, this addresses the lot by item id and batch number rather than one
    /// batch row. That matches the screen hint that a split lot's total is entered once; the int
    /// result is passed through unchanged.
    /// </summary>
    public Task<int> RecordLotCountAsync(Guid sessionId, Guid itemId, string? batchNo, long countedQtyBase,
        Guid appUserId, CancellationToken cancellationToken = default)
        => _counts.RecordLotCountAsync(sessionId, itemId, batchNo, countedQtyBase, appUserId, cancellationToken);

    /// <summary>
    /// The gateway does not combine thresholds with posting. The caller reads them through
    /// ReadApprovalThresholdsAsync and supplies the shortage threshold here itself.
    /// </summary>
    public Task<StockCountPostResult> PostAsync(Guid sessionId, Guid appUserId, long? shortageApprovalThreshold,
        Guid? approvedByUserId, CancellationToken cancellationToken = default)
        => _counts.PostAsync(sessionId, appUserId, shortageApprovalThreshold, approvedByUserId, cancellationToken);

    public Task<StockCountCancelResult> CancelAsync(Guid sessionId, Guid appUserId, string reasonAr,
        Guid? approvedByUserId, CancellationToken cancellationToken = default)
        => _counts.CancelAsync(sessionId, appUserId, reasonAr, approvedByUserId, cancellationToken);
}

/// <summary>سطر في الشبكة. نغلّف صفّ القارئ بدل عرضه خامًا؛ العدّ غير المُدخَل يُعرض «—» لا «0»
/// كي لا يُخلط بعدٍّ فعليّ بصفر.</summary>
public sealed record StockCountLineRow(StockCountLine Line)
{
    public bool IsCounted => Line.IsCounted;

    /// <summary>عدد أسطر هذه الدفعة في هذه الجلسة، وهل تتوزّع على أكثر من موقع.</summary>
    public int LotRowCount { get; init; } = 1;
    public bool LotSpansShelves { get; init; }

    /// <summary>دفعة لها أكثر من سطر <b>في الموقع نفسه</b>.</summary>
    public bool IsSplitLot => LotRowCount > 1 && !LotSpansShelves;

    /// <summary>تلميح للمعدّ حين يكون للدفعة أكثر من سطر في هذه الجلسة.</summary>
    public string LotHintAr => LotRowCount == 1
        ? string.Empty
        : LotSpansShelves
            ? "هذه الدفعة موزّعة على أكثر من موقع — عُدّ كل موقع على سطره."
            : "هذه الدفعة لها أكثر من سطر في هذه الجلسة. اكتب العدد الكلّي الذي بيدك مرّة واحدة — يوزّعه البرنامج.";

    public Guid ItemId => Line.ItemId;
    public Guid ItemBatchId => Line.ItemBatchId;
    public string ItemNameAr => Line.ItemNameAr;
    public string BatchNo => Line.BatchNo;
    public string ExpiryDate => Line.ExpiryDate;
    public string LocationCode => Line.LocationCode;

    /// <summary>رصيد النظام.</summary>
    public string SystemText => Line.SystemQtyBase.ToString(CultureInfo.InvariantCulture);

    /// <summary>العدّ كما دخله المعدّ، أو «—» إن لم يُعَدّ بعد — لا صفر.</summary>
    public string CountedText
        => Line.CountedQtyBase is { } counted ? counted.ToString(CultureInfo.InvariantCulture) : "—";

    /// <summary>الفرق بإشارته، أو «—» قبل العدّ.</summary>
    public string VarianceText
        => Line.VarianceQtyBase is { } variance
            ? variance.ToString("+#;-#;0", CultureInfo.InvariantCulture)
            : "—";

    /// <summary>
    /// The snapshot taken for the line is used, not a live pack size.
    /// </summary>
    public int UnitsPerPack => Line.UnitsPerPackSnapshot;
    /// <summary>
    /// A pack of one base unit counts as no pack, so only sizes above 1 produce a hint.
    /// </summary>
    public bool HasPack => Line.UnitsPerPackSnapshot > 1;
    /// <summary>
    /// Invariant formatting keeps the number in ASCII digits. With 12 units per pack, the hint
    /// reads as the pack label, then "= 12", then the base-unit label.
    /// </summary>
    public string PackHintAr => HasPack
        ? string.Create(CultureInfo.InvariantCulture,
            $"{ArabicUnitLabels.Pack(Line.BaseUnitCode)} = {Line.UnitsPerPackSnapshot} {ArabicUnitLabels.Base(Line.BaseUnitCode)}")
        : string.Empty;

    /// <summary>
    /// N0 with the invariant culture groups thousands with commas and drops decimals. The stored
    /// milli value is shown as is, so 1234567 displays as "1,234,567".
    /// </summary>
    public string UnitCostText => Line.UnitCostMilli
        .ToString("N0", CultureInfo.InvariantCulture);
}

/// <summary>بطاقة في قائمة الجرد «المستحقّ».</summary>
public sealed record StockCountDueRow(StockCountDue Due)
{
    /// <summary>
    /// An empty location code shows a placeholder label instead of a blank card cell.
    /// </summary>
    public string LocationAr => Due.LocationCode.Length != 0 ? Due.LocationCode : "بلا موقع";
    public string BatchCountText => Due.BatchCount.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Same formatting as UnitCostText: invariant N0 over the raw milli value.
    /// </summary>
    public string ValueText => Due.ValueOnHandMilli.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// A null day count means the scope was never counted. Otherwise the number fills the
    /// placeholder, so 5 yields the "5 days ago" phrase.
    /// </summary>
    public string LastCountedAr => Due.DaysSinceLastCounted is { } days
        ? string.Format(CultureInfo.InvariantCulture, "قبل {0} يوم", days)
        : "لم يُجرَد قط";
}

/// <summary>مدى الجرد بتسميته العربية للعرض؛ الكود وحده يذهب للجلسة.</summary>
public sealed record StockCountScopeChoice(string Code)
{
    /// <summary>
    /// The label is for display only; the scope code alone reaches the session.
    /// </summary>
    public string LabelAr => ArabicStockCountScopes.For(Code);

    /// <summary>الموقع مطلوب فقط في مدى <c>Location</c>.</summary>
    public bool NeedsLocation => Code == "Location";
}
