using System.Globalization;

using Microsoft.Data.Sqlite;

namespace AlsaNor.Data.Inventory;

/// <summary>
/// The outcome of posting a stock count session.
/// </summary>
public sealed record StockCountPostResult(Guid SessionId, string CountNumber, int LinesAdjusted, long TotalVarianceValueMinor);

/// <summary>
/// The outcome of cancelling a stock count session: how many lines had been
/// counted and how many batches the session released.
/// </summary>
public sealed record StockCountCancelResult(Guid SessionId, string CountNumber, int LinesCounted, int BatchesReleased);

/// <summary>
/// One line of a stock count session: the batch counted, its system and
/// counted quantities in the base unit, and the variance and its value.
/// </summary>
public sealed record StockCountLine(
    Guid LineId,
    Guid ItemBatchId,
    Guid ItemId,
    string ItemNameAr,
    string BatchNo,
    string ExpiryDate,
    string LocationCode,
    long SystemQtyBase,
    long? CountedQtyBase,
    long? VarianceQtyBase,
    long UnitCostMilli,
    long VarianceValueAmount,
    int UnitsPerPackSnapshot = 1,
    string BaseUnitCode = "piece")
{
    /// <summary>True once a count was keyed for the line; an uncounted line is never read as zero.</summary>
    public bool IsCounted => CountedQtyBase.HasValue;
}

/// <summary>
/// The scope type given is not one <c>stock_count_sessions.scope_type</c>
/// accepts.
/// </summary>
public sealed class InvalidStockCountScopeException : ArgumentException
{
    /// <summary>
    /// The parameter name given to the base is "scopeType" whatever the calling method calls it.
    /// </summary>
    public InvalidStockCountScopeException(string value)
        : base($"'{value}' is not a stocktake scope. stock_count_sessions.scope_type accepts only: {string.Join(", ", StockCountScopes.Ordered)}.", "scopeType")
    {
        // Kept as passed, null or blank included, so the caller can show what was rejected.
        Value = value;
    }

    /// <summary>The rejected scope type, as the caller passed it.</summary>
    public string Value { get; }

    /// <summary>Asks the user to choose a stocktake scope.</summary>
    public string ArabicMessage => "اختر نطاق الجرد.";
}

/// <summary>
/// The session can no longer be counted or posted: it is in another status,
/// or missing.
/// </summary>
public sealed class StockCountNotOpenException : InvalidOperationException
{
    /// <summary>
    /// A null status means the session was not found, and the message then reads "missing".
    /// </summary>
    public StockCountNotOpenException(Guid sessionId, string? status)
        : base($"Stock count session {sessionId} is '{status ?? "missing"}', not a session that can still be counted or posted.")
    {
        SessionId = sessionId;
        // Only null marks a missing session; any other value is the status the session actually
        // has.
        Status = status;
    }

    public Guid SessionId { get; }

    /// <summary>The session's status, or <c>null</c> when it was not found.</summary>
    public string? Status { get; }

    /// <summary>
    /// The same text serves a session that is missing and one in any other status.
    /// </summary>
    public string ArabicMessage => "جلسة الجرد هذه لم تعد مفتوحة.";
}

/// <summary>
/// Another open session already counts some of the batches in this scope;
/// two overlapping sessions would apply one shelf's variance twice.
/// </summary>
public sealed class OverlappingStockCountException : InvalidOperationException
{
    /// <summary>
    /// The count is how many of this scope's batches the other session already holds, not the size
    /// of either scope.
    /// </summary>
    public OverlappingStockCountException(string otherCountNumber, int overlappingBatches)
        : base(string.Create(CultureInfo.InvariantCulture, $"Stock count session '{otherCountNumber}' is already counting {overlappingBatches} of the batch(es) in this scope; two overlapping sessions apply one shelf's variance twice."))
    {
        OtherCountNumber = otherCountNumber;
        OverlappingBatches = overlappingBatches;
    }

    /// <summary>The count number of the session already counting these batches.</summary>
    public string OtherCountNumber { get; }

    /// <summary>
    /// Batches in this scope that the other open session already counts; above zero whenever this
    /// is thrown.
    /// </summary>
    public int OverlappingBatches { get; }

    public string ArabicMessage => string.Create(CultureInfo.InvariantCulture, $"جلسة الجرد {OtherCountNumber} تعدّ {OverlappingBatches} من دفعات هذا النطاق الآن. رحّلها أو ألغِها أو اختر نطاقًا آخر — الجلستان المتداخلتان تطبّقان الفرق مرّتين.");
}

/// <summary>
/// The session's largest shortage is at or above the owner's threshold, so
/// posting it needs an approver.
/// </summary>
public sealed class StockCountApprovalRequiredException : InvalidOperationException
{
    /// <summary>
    /// Thrown when the largest shortage equals the threshold as well as when it exceeds it.
    /// </summary>
    public StockCountApprovalRequiredException(Guid sessionId, long largestShortage, long threshold)
        : base(string.Create(CultureInfo.InvariantCulture, $"Stock count session {sessionId} has a shortage of {largestShortage} base units, at or above the owner's threshold of {threshold}; «مصفوفة موافقات المالك» requires an approver."))
    {
        SessionId = sessionId;
        // Kept in base units, the same unit as the threshold, so the two compare directly.
        LargestShortage = largestShortage;
        Threshold = threshold;
    }

    public Guid SessionId { get; }

    /// <summary>The largest shortage in the session, in base units.</summary>
    public long LargestShortage { get; }

    /// <summary>
    /// The owner's shortage limit in base units; a largest shortage at or above it needs an
    /// approver.
    /// </summary>
    public long Threshold { get; }

    public string ArabicMessage => string.Create(CultureInfo.InvariantCulture, $"نقص جرد {LargestShortage} وحدة — يحتاج موافقة المالك.");
}
