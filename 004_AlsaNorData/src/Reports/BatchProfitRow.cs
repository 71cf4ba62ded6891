namespace AlsaNor.Data.Reports;

/// <summary>
/// One batch's profitability over the window (A-4.37.c), summed from the sale lines attributed
/// to that batch.
/// </summary>
public sealed record BatchProfitRow(
    Guid ItemBatchId,
    Guid ItemId,
    string ItemNameAr,
    string BatchNo,
    string ExpiryDate,
    long QtySoldBase,
    long RevenueMinor,
    long CostMinor,
    long GrossProfitMinor,
    int MarginBp);
