using AlsaNor.Core.Import;

namespace AlsaNor.Data.Import;

/// <summary>
/// صف مقارنة سعر: السعر السابق والحالي ونسبة التغيّر بنقاط الأساس.
/// </summary>
public sealed record PriceComparisonRow(
    string NameAr,
    string MovementAr,
    long PreviousMilli,
    long CurrentMilli,
    int ChangeBp);
