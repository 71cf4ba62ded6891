using System.Collections.Immutable;

namespace AlsaNor.Data.Reports;

/// <summary>
/// One staff account and every theft signal tallied against it, with its score and risk level.
/// </summary>
public sealed record StaffSuspicionRow(
    Guid UserId,
    string DisplayName,
    IReadOnlyList<TheftSignalTally> Tallies,
    int Score,
    TheftRiskLevel Level);

/// <summary>
/// The theft watch over a business-date range: one suspicion row per staff account, plus the
/// measured and unmeasured signals named beside them.
/// </summary>
public sealed record TheftWatchReport(
    string FromBusinessDate,
    string ToBusinessDate,
    IReadOnlyList<StaffSuspicionRow> Staff,
    IReadOnlyList<TheftSignal> MeasuredSignals,
    IReadOnlyList<TheftSignal> UnmeasuredSignals);
