using System;
using AlsaNor.Core.Hr;

namespace AlsaNor.Data.Hr;

/// <summary>The result of recording a discipline incident.</summary>
public sealed record DisciplineRecord(
    Guid Id,
    DisciplineLevel Level,
    long PenaltyMinor,
    string ReasonAr,
    string BusinessDate,
    bool IsCharged);
