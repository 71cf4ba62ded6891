/*
 * Result records for an hourly sales report: per-hour sale counts and totals, and a peak-hour
 * finding that may be undecided.
 */
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;
using AlsaNor.Core.Time;
using Microsoft.Data.Sqlite;

namespace AlsaNor.Data.Reports;

public sealed record HourlySalesBucket(int Hour, int SaleCount, long NetSalesMilli, long QtySoldBase);

public sealed record PeakHourFinding(
    int? Hour,
    int ObservedDays,
    int RequiredDays,
    int SaleCount,
    int RequiredSaleCount,
    bool IsDecided);
