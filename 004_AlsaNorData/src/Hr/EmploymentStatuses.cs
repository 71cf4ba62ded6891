/*
 * Holds the four employment status codes as string constants, an ordered list of them, and a
 * lookup that gives each code an Arabic display label.
 */
using System.Collections.Generic;

namespace AlsaNor.Data.Hr;

public static class EmploymentStatuses
{
    public const string Active = "Active";
    public const string OnLeave = "OnLeave";
    public const string Suspended = "Suspended";
    public const string Terminated = "Terminated";

    public static readonly IReadOnlyList<string> All =
    [
        Active, OnLeave, Suspended, Terminated
    ];

    /// <summary>
    /// Matching is exact and case-sensitive, so "active" or null falls to the default arm and is
    /// returned unchanged.
    /// </summary>
    public static string LabelAr(string status) => status switch
    {
        Active => "على رأس العمل",
        OnLeave => "في إجازة",
        Suspended => "موقوف",
        Terminated => "انتهت خدمته",
        _ => status
    };
}
