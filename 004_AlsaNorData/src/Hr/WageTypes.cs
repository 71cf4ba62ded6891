using System.Collections.Generic;
using System;

namespace AlsaNor.Data.Hr;

/// <summary>The three bases «كشف الراتب» prices a period from. Mirrors <c>wage_type</c>
/// {Schema U} — an unknown value is a payslip nobody can defend.</summary>
public static class WageTypes
{
    /// <summary>
    /// These strings must match the stored wage_type values exactly.
    /// </summary>
    public const string Monthly = "Monthly";
    public const string Daily = "Daily";
    public const string Hourly = "Hourly";

    /// <summary>Every accepted value, for hosts that render a choice.</summary>
    public static IReadOnlySet<string> All { get; } = new HashSet<string>(
        new[] { Monthly, Daily, Hourly }, StringComparer.Ordinal);
}
